using System.Reflection;
using System.Text.RegularExpressions;
using BelbeRex.Services;
using Xunit;

namespace BelbeRex.Tests;

public class LocalizationTests
{
    /// <summary>
    /// Reads the private static "Translations" table by reflection, so renaming that field or
    /// changing its type breaks every test here. Each key maps to one text per language.
    /// </summary>
    static Dictionary<string, string[]> Table() =>
        (Dictionary<string, string[]>)typeof(LocalizationService)
            .GetField("Translations", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    [Fact]
    public void EveryKeyTheCodeAsksForHasEnglishAndChinese()
    {
        var table = Table();
        var src = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(src.FullName, "BelbeRex.sln"))) src = src.Parent!;
        var keys = Directory.EnumerateFiles(Path.Combine(src.FullName, "src"), "*.cs", SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\bT\(""([^""]+)""\s*[,)]").Select(m => m.Groups[1].Value))
            .Distinct().ToList();

        // Guards against a path or pattern that silently matches nothing and would pass the next
        // assert vacuously.
        Assert.True(keys.Count > 100);
        Assert.All(keys, key => Assert.True(table.TryGetValue(key, out var texts) && texts.Length == 2, key));
    }

    [Fact]
    public void LicenceValueKeysAreTheSameInBothLanguages()
    {
        var table = Table();
        // LicenseService builds its paths and parses signed stamps with these values.
        Assert.Equal(new[] { ".", "." }, table["SignedStampSeparator"]);
        Assert.Equal(new[] { "==", "==" }, table["Base64PaddingTwo"]);
        Assert.Equal(new[] { "=", "=" }, table["Base64PaddingThree"]);
        Assert.Equal(new[] { "", "" }, table["EmptyString"]);
        Assert.Equal(new[] { "invalid", "invalid" }, table["LicenseServerInvalid"]);
        foreach (var key in new[] { "LicenseStateFolderName", "LicenseStateFileName", "TempFolderName", "InstallMarkerFileName" })
        {
            Assert.Equal(table[key][0], table[key][1]);
            // A value equal to its own key would mean the lookup fell back to the key.
            Assert.NotEqual(key, table[key][0]);
        }
    }
}
