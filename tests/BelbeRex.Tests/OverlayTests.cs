using System.Text.RegularExpressions;
using BelbeRex.Models;
using BelbeRex.Services;
using Xunit;

namespace BelbeRex.Tests;

public class OverlayTests
{
    [Fact]
    public void DrawnAnnotationIsUndoneAndRedone()
    {
        var annotations = new List<string>();
        var undo = new UndoStack();
        var redraws = 0;
        // Push runs the action once, so the add, the undo and the redo each redraw: 3 in total.
        undo.Push(new AddAnnotationAction<string>(annotations, "arrow", () => redraws++));

        undo.Undo();
        Assert.Empty(annotations);
        Assert.True(undo.CanRedo);

        undo.Redo();
        Assert.Equal(["arrow"], annotations);
        Assert.Equal(3, redraws);
    }

    [Fact]
    public void ErasedAnnotationComesBackAtItsOldPlace()
    {
        // The eraser and the Delete key push a remove; undo must restore the drawing order.
        var annotations = new List<string> { "pen", "rect", "text" };
        var undo = new UndoStack();
        // Push performs the removal at once, before any undo.
        undo.Push(new RemoveAnnotationAction<string>(annotations, "rect"));
        Assert.Equal(["pen", "text"], annotations);

        undo.Undo();
        Assert.Equal(["pen", "rect", "text"], annotations);
    }

    [Fact]
    public void NewAnnotationDropsTheRedoHistoryAndNotifiesTheButtons()
    {
        var annotations = new List<string>();
        var undo = new UndoStack();
        var changes = 0;
        undo.Changed += () => changes++;
        undo.Push(new AddAnnotationAction<string>(annotations, "a"));
        undo.Undo();
        // A push after an undo discards the undone "a" from the redo history.
        undo.Push(new AddAnnotationAction<string>(annotations, "b"));

        Assert.False(undo.CanRedo);
        Assert.Equal(["b"], annotations);
        // Changed fires on each push and each undo: push, undo, push gives 3.
        Assert.Equal(3, changes);

        undo.Clear();
        Assert.False(undo.CanUndo);
    }

    [Fact]
    public void QuickSaveNeverOverwritesAnEarlierCapture()
    {
        var dir = Directory.CreateTempSubdirectory("belberex-save").FullName;
        try
        {
            var settings = new WatermarkSettings { DefaultSaveDirectory = "", FileNamePattern = "shot", DefaultSaveFormat = SaveFormat.Jpg };
            // shot.jpg and shot_1.jpg are taken, so the next free suffix is _2.
            File.WriteAllText(Path.Combine(dir, "shot.jpg"), "");
            File.WriteAllText(Path.Combine(dir, "shot_1.jpg"), "");

            Assert.Equal(Path.Combine(dir, "shot_2.jpg"), OutputService.BuildDefaultFilePath(settings, dir));
        }
        finally
        {
            // Deletes the temporary folder even when an assert fails.
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void EveryBuiltInStickerIsAPackagedImage()
    {
        var src = SourceDirectory();
        var count = 0;
        foreach (var kind in StickerLibraryService.BuiltInKinds)
        {
            foreach (var name in StickerLibraryService.EnumerateBuiltIn(kind))
            {
                // Every listed built-in name must exist as a file under src/{kind}.
                Assert.True(File.Exists(Path.Combine(src, kind, name)), $"{kind}/{name}");
                count++;
            }
        }
        Assert.True(count > 0);
        // "Custom" is not a built-in kind, so it lists nothing.
        Assert.Empty(StickerLibraryService.EnumerateBuiltIn("Custom"));
    }

    [Fact]
    public void EveryToolbarIconHasItsThemedCopies()
    {
        var src = SourceDirectory();
        var xaml = File.ReadAllText(Path.Combine(src, "CaptureOverlayWindow.xaml"));
        // Only NormalIcon attributes with an absolute /Assets/Toolbar path are collected.
        var icons = Regex.Matches(xaml, "NormalIcon=\"/(Assets/Toolbar/[^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
        Assert.NotEmpty(icons);
        Assert.All(icons, icon => Assert.True(File.Exists(Path.Combine(src, icon)), icon));

        // ApplyToolbarTheme swaps ids 1-23 for /Assets/Toolbar/themes/{theme}/ and the "more" icon for more/{1..7}.
        foreach (var theme in new[] { ToolbarTheme.Blue, ToolbarTheme.Pink, ToolbarTheme.Orange, ToolbarTheme.Purple, ToolbarTheme.Green })
        {
            for (var id = 1; id <= 23; id++)
                Assert.True(File.Exists(Path.Combine(src, "Assets/Toolbar/themes", theme, $"{id}.png")), $"{theme}/{id}");
        }
        for (var id = 1; id <= 7; id++)
            Assert.True(File.Exists(Path.Combine(src, "Assets/Toolbar/more", $"{id}.png")), $"more/{id}");
    }

    private static string SourceDirectory()
    {
        // Walks up from the test output until src/BelbeRex.csproj is found, and throws if it
        // reaches the root.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var src = Path.Combine(dir.FullName, "src");
            if (File.Exists(Path.Combine(src, "BelbeRex.csproj")))
                return src;
        }
        throw new DirectoryNotFoundException("src/BelbeRex.csproj");
    }
}
