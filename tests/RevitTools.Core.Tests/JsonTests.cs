/*
 * Tests MiniJson's parsing and writing of JsonObject trees, and the canonical compact form that
 * keeps insertion order. It also covers the settings file built on them, a JSON object of named
 * sections read and written one at a time, along with the ribbon choice and per-model settings
 * stored through it.
 */
using RevitTools.Core.Json;
using RevitTools.Core.Ribbon;
using Xunit;

namespace RevitTools.Core.Tests;

public class MiniJsonTests
{
    [Fact]
    public void EveryValueKindTheCallersWriteComesBack()
    {
        // The text member mixes quotes, a backslash, a newline, a tab, a control character and
        // non-ASCII letters, all of which must survive escaping.
        var o = new JsonObject
        {
            { "text", "a \"quoted\" \\ line\nnext\t\u0001 é ✓" },
            { "none", null },
            { "yes", true },
            { "no", false },
            { "long", -9007199254740993L },
            { "int", 42 },
            { "decimal", 2.5.ToString("R", System.Globalization.CultureInfo.InvariantCulture) },
            { "list", new List<object> { "x", 1L, new JsonObject(), new List<object>() } },
            { "inner", new JsonObject { { "k", "v" } } },
        };

        // The trailing newline checks that whitespace after the value is accepted.
        var back = (JsonObject)MiniJson.Parse(MiniJson.Indented(o) + "\n");

        Assert.Equal(o.Get("text"), back.Get("text"));
        Assert.Null(back.Get("none"));
        // A null member is kept. Get gives null for it and for a missing name alike, so only
        // Contains tells them apart.
        Assert.True(back.Contains("none"));
        Assert.Equal(true, back.Get("yes"));
        Assert.Equal(false, back.Get("no"));
        // -9007199254740993 is larger in size than 2^53, beyond which double cannot hold every
        // integer, so it comes back exact only because integers are read as long.
        Assert.Equal(-9007199254740993L, back.Get("long"));
        // The int 42 is read back as the long 42L.
        Assert.Equal(42L, back.Get("int"));
        // The decimal was stored as a string, so it returns as the string "2.5", not as a number.
        Assert.Equal("2.5", back.Get("decimal"));
        var list = Assert.IsType<List<object>>(back.Get("list"));
        Assert.Equal(new object[] { "x", 1L }, list.Take(2));
        Assert.IsType<JsonObject>(list[2]);
        Assert.Empty(Assert.IsType<List<object>>(list[3]));
        Assert.Equal("v", ((JsonObject)back.Get("inner")).Get("k"));
        Assert.Null(back.Get("missing"));
        Assert.Equal(MiniJson.Canonical(o), MiniJson.Canonical(back));
    }

    // One input per throw site of MiniJson.Parse and its Reader, in the order they stand in the parser.
    [Theory]
    [InlineData(null)]
    [InlineData("{\"a\":1} extra")]
    [InlineData("\"open")]
    [InlineData("{\"a\" 1}")]
    [InlineData("")]
    [InlineData("{\"a\":}")]
    [InlineData("{a:1}")]
    [InlineData("{\"a\":1 \"b\":2}")]
    [InlineData("[1 2]")]
    [InlineData("\"tab\there\"")]
    [InlineData("\"\\u12G4\"")]
    [InlineData("\"bad \\x escape\"")]
    [InlineData("-")]
    public void BrokenTextThrowsFormatException(string text)
    {
        // Every case, null included, must fail with FormatException and not with another exception
        // type.
        Assert.Throws<FormatException>(() => MiniJson.Parse(text));
    }

    [Fact]
    public void CanonicalKeepsMemberOrderAndIsStable()
    {
        var o = new JsonObject { { "z", 1L }, { "a", "x" }, { "m", new List<object> { true, null } } };
        o.Add("b", new JsonObject { { "y", 2 }, { "c", "d" } });

        const string expected = "{\"z\":1,\"a\":\"x\",\"m\":[true,null],\"b\":{\"y\":2,\"c\":\"d\"}}";
        // Members stay in insertion order, with "z" before "a" and no whitespace, and the int 2
        // and the long 1 are written alike.
        Assert.Equal(expected, MiniJson.Canonical(o));
        // Parsing the indented form and writing it canonically gives the same text.
        Assert.Equal(expected, MiniJson.Canonical((JsonObject)MiniJson.Parse(MiniJson.Indented(o))));
        Assert.Equal(new[] { "z", "a", "m", "b" }, o.Pairs.Select(p => p.Key));
    }
}

public sealed class SettingsFileTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, removed by Dispose; the folder does not exist until a write
    /// creates it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "rt-settings-" + Guid.NewGuid().ToString("N"));
    private string FilePath => Path.Combine(_folder, "settings.json");

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void RibbonChoiceIsSavedAndLoadedKeepingTheOtherSections()
    {
        var file = new SettingsFile(FilePath);
        file.WriteSection("sheets", new JsonObject { { "indexName", "Index" } });
        var tools = new[] { new RibbonToolEntry("Sheets", "Sheets", "Sheets"), new RibbonToolEntry("Purge", "Clean", "Purge") };

        Assert.True(RibbonChoice.Save(tools, new HashSet<string> { "Purge" }, file));

        Assert.Equal(new[] { "Purge" }, RibbonChoice.Load(tools, file));
        Assert.Equal("Index", file.ReadSection("sheets").Get("indexName"));
        var root = (JsonObject)MiniJson.Parse(File.ReadAllText(FilePath));
        // The ribbon section is added after the existing sheets section, which is left as it was.
        Assert.Equal(new[] { "sheets", "ribbon" }, root.Pairs.Select(p => p.Key));
    }

    [Fact]
    public void ABrokenFileReadsEmptyAndIsNotOverwritten()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(FilePath, "{\"sheets\": {");
        var file = new SettingsFile(FilePath);

        // A file that does not parse reads as having no section.
        Assert.Null(file.ReadSection("sheets"));
        // Writing to the broken file throws instead of replacing it, so the broken text stays on
        // disk.
        Assert.Throws<FormatException>(() => file.WriteSection("ribbon", new JsonObject()));
        Assert.Equal("{\"sheets\": {", File.ReadAllText(FilePath));
    }

    [Fact]
    public void EachModelKeepsItsOwnSettingsAndANewModelGetsTheLastSaved()
    {
        var file = new SettingsFile(FilePath);
        ProjectSettings.Write(file, "sheets", "model-a", "A.rvt", new JsonObject { { "indexName", "A" } }, new DateTime(2026, 1, 2));
        ProjectSettings.Write(file, "sheets", "model-b", "B.rvt", new JsonObject { { "indexName", "B" } }, new DateTime(2026, 1, 3));

        Assert.Equal("A", ProjectSettings.Read(file, "sheets", "model-a").Get("indexName"));
        Assert.Equal("B", ProjectSettings.Read(file, "sheets", "model-b").Get("indexName"));
        // model-new has no entry of its own, so it gets the settings of model-b, the one written
        // last.
        Assert.Equal("B", ProjectSettings.Read(file, "sheets", "model-new").Get("indexName"));
    }
}
