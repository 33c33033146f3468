namespace BelbeRex.Services;

/// <summary>
/// 内置贴纸库：每个种类是程序资源里的一个文件夹（pack URI 为 pack://application:,,,/{种类}/{文件名}）。
/// </summary>
public static class StickerLibraryService
{
    private static readonly Dictionary<string, string[]> BuiltIn = new()
    {
        ["Assets/Stickers/Emoji"] = ["smile.png", "laugh.png", "heart.png", "thumbs-up.png"],
        ["Assets/Stickers/Marks"] = ["check.png", "cross.png", "question.png", "star.png"],
    };

    /// <summary>内置贴纸种类（资源文件夹）。</summary>
    public static IReadOnlyList<string> BuiltInKinds { get; } = BuiltIn.Keys.ToArray();

    /// <summary>某一种类的贴纸文件名；未知种类为空。</summary>
    public static IEnumerable<string> EnumerateBuiltIn(string kind) =>
        BuiltIn.TryGetValue(kind, out var names) ? names : [];
}
