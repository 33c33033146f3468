/*
 * Keeps a capped on-disk history of screenshots. Enqueue freezes the image and posts it to a
 * bounded channel. A single background consumer, started in the constructor, then writes the
 * DPAPI-protected full PNG and a plain thumbnail, and prepends the entry to the JSON index under
 * _writeLock. Reads, deletes and Clear take the same lock, and WriteOne calls List while already
 * holding it, which works because Monitor locks are reentrant. Clear bumps _generation so that
 * requests queued or in flight before it are dropped, or have their files removed.
 */
namespace BelbeRex.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using BelbeRex.Models;
using static System.Environment;

/// <summary>
/// 截图历史。每条历史把当时的完整 BitmapSource（截图本体）加密落一份到 %AppData%\BelbeRex\history\，
/// 另存一张缩略图，并维护一份轻量的 history.json 目录。
///
/// 写入放在一个有界 Channel + 单个后台消费者里串行做，调用方只做 Freeze 和入队；
/// 清空历史时递增代号，尚未提交的旧入队项会被丢弃并删除已写出的文件。
/// </summary>
public sealed class HistoryStore {
  /// <summary>
  /// Constructing an instance starts its own background consumer, so each instance drains a
  /// separate queue over the same folder.
  /// </summary>
  public static HistoryStore Shared { get; } = new();
  /// <summary>
  /// Index length cap; WriteIndexAndTrim deletes the files of every entry beyond it.
  /// </summary>
  private const int MaxCount = 300;
  private const int ThumbSize = 260;
  /// <summary>
  /// When 8 requests are waiting, TryWrite in Enqueue returns false instead of blocking; the Wait
  /// mode only affects WriteAsync.
  /// </summary>
  private const int QueueCapacity = 8;

  private readonly string _folder;
  private readonly string _indexPath;
  /// <summary>
  /// AES key used only by UnprotectLegacy, computed once as the SHA-256 of a seed built from the
  /// machine and user names.
  /// </summary>
  private readonly byte[] _legacyKey;
  private readonly Channel<WriteRequest> _writes;
  // 清理代号：每次清空历史前递增。后台任务在提交索引前再检查一次，
  // 避免清空发生在“写完文件但尚未入索引”的窗口里被复活。
  private long _generation;
  private readonly object _writeLock = new();  // 保护索引与文件的读写
  // 索引/写文件改动完成后通知订阅者刷新列表
  public event EventHandler? Changed;

  public HistoryStore() {
    var appData = GetFolderPath(SpecialFolder.ApplicationData);
    _folder = System.IO.Path.Combine(appData, "BelbeRex", "history");
    _indexPath = System.IO.Path.Combine(_folder, "history.json");
    // A failure here is ignored; later writes then fail inside WriteOne and are logged there.
    try { Directory.CreateDirectory(_folder); } catch { }
    var machineProtectionSeed = "BelbeRex.History.v2.DPAPI" +
        Environment.MachineName + "|protection|" + Environment.UserName;
    _legacyKey = SHA256.HashData(Encoding.UTF8.GetBytes(machineProtectionSeed));
    _writes = System.Threading.Channels.Channel.CreateBounded<WriteRequest>(
        new BoundedChannelOptions(QueueCapacity) {
          SingleReader = true,
          SingleWriter = false,
          FullMode = BoundedChannelFullMode.Wait,
        });
    _ = Task.Run(ConsumeWritesAsync);
  }

  /// <param name="throwIfUnreadable">写索引前读取时为 true：索引读不出就抛出，而不是当成空历史覆盖它。</param>
  public List<HistoryEntry> List(bool throwIfUnreadable = false) {
    lock (_writeLock) {
      try {
        // A missing index counts as an empty history, not as an error.
        if (!File.Exists(_indexPath)) return [];
        var json = File.ReadAllText(_indexPath);
        var list = JsonSerializer.Deserialize<List<HistoryEntry>>(json) ?? [];
        // Newest first, so index 0 is the latest entry and trimming keeps the head of the list.
        return list.OrderByDescending(e => e.Time).ToList();
      } catch when (!throwIfUnreadable) { return []; }
    }
  }

  /// <summary>
  /// 入队一条历史。此方法只 Freeze 传入的 BitmapSource（线程安全的只读快照）并入队，
  /// 立刻返回。后台消费者执行真正的缩略图生成/PNG 编码/文件写入/索引更新/修剪。
  /// </summary>
  public bool Enqueue(BitmapSource full, HistoryEntry meta) {
    // 入队前冻结：后台消费者必须能安全读取。
    if (!full.IsFrozen) {
      if (!full.CanFreeze) return false;
      full.Freeze();
    }
    // The request is stamped with the current generation; if Clear runs before it is written,
    // WriteOne sees a different value and discards it.
    var generation = Interlocked.Read(ref _generation);
    return _writes.Writer.TryWrite(new WriteRequest(full, meta, generation));
  }

  /// <summary>后台单线程消费者：串行执行写文件 + 更新索引 + 修剪。</summary>
  private async Task ConsumeWritesAsync() {
    await foreach (var request in _writes.Reader.ReadAllAsync())
      WriteOne(request);
  }

  /// <summary>后台线程执行：真正编码 PNG、写文件、更新索引、修剪。</summary>
  private void WriteOne(WriteRequest request) {
    // This early check skips all encoding for requests made before a Clear.
    if (request.Generation != Interlocked.Read(ref _generation)) return;
    try {
      var (full, meta) = (request.Image, request.Meta);
      var id = Guid.NewGuid().ToString("N");
      var fullPath = System.IO.Path.Combine(_folder, id + ".png");
      var thumbPath = System.IO.Path.Combine(_folder, id + ".thumb.png");

      // The full image goes through WriteEncrypted; the thumbnail below is written unencrypted.
      WriteEncrypted(full, fullPath);
      // 缩略图：按长边 ThumbSize 等比缩放后编码
      var thumb = MakeThumb(full);
      using (var tfs = File.Create(thumbPath)) {
        var tEnc = new PngBitmapEncoder();
        tEnc.Frames.Add(BitmapFrame.Create(thumb));
        tEnc.Save(tfs);
      }

      // 索引条目里写完整路径。
      meta.Id = id;
      meta.FullFile = fullPath;
      meta.ThumbFile = thumbPath;

      lock (_writeLock) {
        // Rechecked under the lock because Clear may have run while the files were being written;
        // they are then removed so nothing outlives the clear.
        if (request.Generation != Interlocked.Read(ref _generation)) {
          DeleteSafe(fullPath); DeleteSafe(thumbPath);
          return;
        }
        List<HistoryEntry> all;
        // Reading with throwIfUnreadable keeps a corrupt index from being replaced by a list
        // holding only this entry; the new files are removed and the outer catch logs the error.
        try { all = List(throwIfUnreadable: true); }
        catch { DeleteSafe(fullPath); DeleteSafe(thumbPath); throw; }
        // Inserted at the front, matching the newest-first order returned by List.
        all.Insert(0, meta);
        WriteIndexAndTrim(all);
      }
      // Raised outside the lock on the consumer's thread-pool thread, not the UI thread.
      NotifyChanged();
    } catch (Exception ex) { CrashLogger.Log(ex, "history-write"); }
  }

  /// <summary>按需读原图（点击历史项时调用）。</summary>
  public BitmapSource? LoadFull(HistoryEntry e) {
    try {
      var bytes = Unprotect(File.ReadAllBytes(e.FullFile));
      using var ms = new MemoryStream(bytes);
      var bmp = new BitmapImage();
      bmp.BeginInit();
      // OnLoad decodes everything during EndInit, which is needed because the MemoryStream is
      // disposed when the method returns.
      bmp.CacheOption = BitmapCacheOption.OnLoad;
      bmp.StreamSource = ms;
      bmp.EndInit();
      bmp.Freeze();
      return bmp;
    } catch { return null; }
  }

  public BitmapSource? LoadThumb(HistoryEntry e) {
    try {
      var bmp = new BitmapImage();
      bmp.BeginInit();
      // OnLoad reads the file fully during EndInit, so the thumbnail file is not held open and can
      // be deleted later.
      bmp.CacheOption = BitmapCacheOption.OnLoad;
      bmp.UriSource = new Uri(e.ThumbFile);
      bmp.EndInit();
      bmp.Freeze();
      return bmp;
    } catch { return null; }
  }

  public void Delete(string id) {
    bool deleted = false;
    lock (_writeLock) {
      // An unreadable index yields an empty list, so the id is not found and nothing is deleted.
      var all = List();
      var target = all.FirstOrDefault(x => x.Id == id);
      if (target is null) return;
      DeleteSafe(target.FullFile);
      DeleteSafe(target.ThumbFile);
      all.RemoveAll(x => x.Id == id);
      WriteIndex(all);
      deleted = true;
    }
    if (deleted) NotifyChanged();
  }

  /// <summary>批量删除历史记录（按 Id 集合），一次写盘 + 通知刷新。</summary>
  public void DeleteMany(IEnumerable<string> ids) {
    // Blank ids are dropped and duplicates collapse in the set; an empty set returns before taking
    // the lock.
    var idSet = ids.Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet();
    if (idSet.Count == 0) return;
    bool deleted = false;
    lock (_writeLock) {
      var all = List();
      foreach (var t in all.Where(x => idSet.Contains(x.Id)).ToList()) {
        DeleteSafe(t.FullFile);
        DeleteSafe(t.ThumbFile);
      }
      // If no entries matched, nothing changed, so the index is not rewritten and Changed is not
      // raised.
      if (all.RemoveAll(x => idSet.Contains(x.Id)) == 0) return;
      WriteIndex(all);
      deleted = true;
    }
    if (deleted) NotifyChanged();
  }

  public void Clear() {
    // Incremented before taking the lock, so a WriteOne already waiting on the lock sees the new
    // value and deletes its own files.
    Interlocked.Increment(ref _generation);
    lock (_writeLock) {
      foreach (var e in List()) {
        DeleteSafe(e.FullFile);
        DeleteSafe(e.ThumbFile);
      }
      // Written even when the index could not be read, which resets it to an empty array.
      WriteIndex([]);
    }
    NotifyChanged();
  }

  // ——— 私有 ——————————————————————————————————————————————

  private void NotifyChanged() {
    // Handlers are invoked one by one, so an exception in one is logged and the rest still run.
    var handlers = Changed;
    if (handlers is null) return;
    foreach (EventHandler handler in handlers.GetInvocationList()) {
      try { handler(this, EventArgs.Empty); }
      catch (Exception ex) { CrashLogger.Log(ex, "history-changed"); }
    }
  }

  private void WriteIndexAndTrim(List<HistoryEntry> all) {
    // Example: 301 entries after an insert; Skip(300) yields the single oldest entry, whose files
    // are deleted before Take(300) keeps the rest.
    if (all.Count > MaxCount) {
      foreach (var e in all.Skip(MaxCount).ToList()) {
        DeleteSafe(e.FullFile);
        DeleteSafe(e.ThumbFile);
      }
      all = all.Take(MaxCount).ToList();
    }
    WriteIndex(all);
  }

  private void WriteIndex(List<HistoryEntry> all) {
    try {
      var json = JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = false });
      // Errors are logged, not thrown, so callers go on to raise Changed even after a failed
      // write.
      File.WriteAllText(_indexPath, json);
    } catch (Exception ex) { CrashLogger.Log(ex, "history-write"); }
  }

  private static void DeleteSafe(string path) {
    try { if (File.Exists(path)) File.Delete(path); } catch { }
  }

  /// <summary>
  /// 编码、保护并原子发布;全部成功后才替换目标。
  /// </summary>
  private void WriteEncrypted(BitmapSource src, string target) {
    // Protected bytes land in a .tmp file and are moved over the target only after encoding and
    // writing succeed; the finally removes the temp file when a step fails and does nothing after
    // a successful move.
    var temp = target + ".tmp";
    try {
      byte[] plain;
      using (var ms = new MemoryStream()) {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(src));
        enc.Save(ms);
        plain = ms.ToArray();
      }
      File.WriteAllBytes(temp, Protect(plain));
      File.Move(temp, target, overwrite: true);
    } finally { DeleteSafe(temp); }
  }

  private static BitmapSource MakeThumb(BitmapSource src) {
    // 只按长边等比缩放（不裁切，不拉伸）。长边已足够小时直接复用原图。
    var longSide = Math.Max(src.PixelWidth, src.PixelHeight);
    // Images already within the limit are reused as they are, so the thumbnail is then a full-size
    // encode of src.
    if (longSide <= ThumbSize) return src;

    // Example: 1920x1080 gives longSide 1920 and scale 260/1920 ≈ 0.135, producing roughly
    // 260x146.
    double scale = ThumbSize / (double)longSide;
    var transformed = new TransformedBitmap(src, new System.Windows.Media.ScaleTransform(scale, scale));
    transformed.Freeze();
    return transformed;
  }

  private byte[] Protect(byte[] plain) {
    // DPAPI（当前用户范围）：密钥由系统按用户账户保管，并带完整性校验。
    return ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
  }

  private byte[] Unprotect(byte[] blob) {
    try {
      // A blob that DPAPI rejects is treated as the older [16 IV][cipher] layout instead.
      return ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
    } catch (CryptographicException) {
      // 早期版本写出的 [16 IV][cipher] 格式
      return UnprotectLegacy(blob);
    }
  }

  private byte[] UnprotectLegacy(byte[] blob) {
    using var aes = Aes.Create();
    aes.Key = _legacyKey;
    var iv = new byte[16];
    // The first 16 bytes are the IV; the remainder is decrypted with the Aes defaults, CBC mode
    // and PKCS7 padding.
    Buffer.BlockCopy(blob, 0, iv, 0, 16);
    aes.IV = iv;
    using var dec = aes.CreateDecryptor();
    return dec.TransformFinalBlock(blob, 16, blob.Length - 16);
  }

  /// <summary>
  /// Generation holds the value of _generation at Enqueue time and is compared against the current
  /// value in WriteOne.
  /// </summary>
  private sealed record WriteRequest(BitmapSource Image, HistoryEntry Meta, long Generation);
}
