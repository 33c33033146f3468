using System.Text.Json;
using BelbeRex.Models;
using BelbeRex.Services;
using Xunit;

namespace BelbeRex.Tests;

[CollectionDefinition(nameof(HistoryStoreTests), DisableParallelization = true)]
public sealed class HistoryStoreCollection;

/// <summary>
/// HistoryStore's index in a temporary %AppData% (XDG_CONFIG_HOME on Linux). Adding an entry, and with it
/// the trimming to 300, needs a BitmapSource, and the date filter lives in the window: both out of reach here.
/// </summary>
[Collection(nameof(HistoryStoreTests))]
public sealed class HistoryStoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private readonly string _folder;
    private readonly HistoryStore _store;

    public HistoryStoreTests()
    {
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);
        _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelbeRex", "history");
        // Never touch a real history: the folder must lie in the temporary one.
        Assert.StartsWith(_root, _folder);
        _store = new HistoryStore();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
    }

    public void Dispose() => Directory.Delete(_root, true);

    private HistoryEntry Entry(string id, int minutesAgo)
    {
        var entry = new HistoryEntry
        {
            Id = id,
            Time = DateTime.Now.AddMinutes(-minutesAgo),
            FullFile = Path.Combine(_folder, id + ".png"),
            ThumbFile = Path.Combine(_folder, id + ".thumb.png"),
        };
        File.WriteAllText(entry.FullFile, "");
        File.WriteAllText(entry.ThumbFile, "");
        return entry;
    }

    private void WriteIndex(params HistoryEntry[] entries) =>
        File.WriteAllText(Path.Combine(_folder, "history.json"), JsonSerializer.Serialize(entries));

    private string[] Ids() => _store.List().Select(e => e.Id).ToArray();

    [Fact]
    public void ListReadsTheIndexNewestFirst()
    {
        WriteIndex(Entry("b", 20), Entry("a", 5), Entry("c", 60));

        Assert.Equal(["a", "b", "c"], Ids());
    }

    [Fact]
    public void UnreadableIndexIsAnEmptyHistoryAndIsNotOverwritten()
    {
        var index = Path.Combine(_folder, "history.json");
        File.WriteAllText(index, "{ not json");

        Assert.Empty(_store.List());
        Assert.Throws<JsonException>(() => _store.List(throwIfUnreadable: true));   // what a new entry's write reads
        _store.DeleteMany(["a"]);
        Assert.Equal("{ not json", File.ReadAllText(index));
    }

    [Fact]
    public void DeleteRemovesTheEntryWithItsFilesAndNotifies()
    {
        var a = Entry("a", 1);
        var b = Entry("b", 2);
        WriteIndex(a, b);
        var changes = 0;
        _store.Changed += (_, _) => changes++;

        _store.Delete("a");

        Assert.Equal(["b"], Ids());
        Assert.False(File.Exists(a.FullFile) || File.Exists(a.ThumbFile));
        Assert.True(File.Exists(b.FullFile) && File.Exists(b.ThumbFile));
        Assert.Equal(1, changes);
    }

    [Fact]
    public void DeleteManyRemovesOnlyTheSelected()
    {
        var a = Entry("a", 1);
        var c = Entry("c", 3);
        WriteIndex(a, Entry("b", 2), c);

        _store.DeleteMany(["a", "c", "", "gone"]);

        Assert.Equal(["b"], Ids());
        Assert.False(File.Exists(a.FullFile) || File.Exists(c.ThumbFile));
    }

    [Fact]
    public void ClearRemovesEveryEntryAndFile()
    {
        WriteIndex(Entry("a", 1), Entry("b", 2));

        _store.Clear();

        Assert.Empty(_store.List());
        Assert.Equal(["history.json"], Directory.GetFiles(_folder).Select(Path.GetFileName));
    }
}
