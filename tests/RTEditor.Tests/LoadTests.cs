/*
 * Each test hands RomValidator.LoadAndValidateRev3 a path and checks the result's Success flag,
 * IsCleanOriginalRev3 flag, StatusTitle and ErrorMessage. The path is a zip, a folder, a plain
 * file, or a folder written from the set StandInRomSet.Build returns after one file in it has been
 * altered. The first test also passes each successful load to LevelSerializer.LoadProject and
 * checks the levels read from it.
 */
using System.IO.Compression;
using RTEditor.Core;
using RTEditor.Stubs;
using Xunit;

namespace RTEditor.Tests;

/// <summary>Loading a set (job 4) and the validator's refusals (job 5).</summary>
public class LoadTests
{
    [Fact]
    public void ZipAndFolderLoadAsCleanOriginalWithTheirLevels()
    {
        // TestSupport.NewZip copies the shared master zip to a new folder on each call, while
        // TestSupport.Folder writes its folder once and returns that same path every time.
        var fromZip = RomValidator.LoadAndValidateRev3(TestSupport.NewZip());
        var fromFolder = RomValidator.LoadAndValidateRev3(TestSupport.Folder());
        foreach (var load in new[] { fromZip, fromFolder })
        {
            Assert.True(load.Success, load.ErrorMessage);
            Assert.True(load.IsCleanOriginalRev3);
            Assert.Equal("Rolling Thunder (Rev 3) — ROM Original Verificada", load.StatusTitle);
            // The count of 28 holds for both sources, so a zip and a folder yield the same file
            // set.
            Assert.Equal(28, load.RomFiles.Count);
        }
        Assert.True(fromZip.LoadedFromZip);
        Assert.False(fromFolder.LoadedFromZip);

        var a = LevelSerializer.LoadProject(fromZip);
        var b = LevelSerializer.LoadProject(fromFolder);
        Assert.Equal(10, a.Levels.Count);
        // Each entry is width by height in chunks: "6x1" means level 1 is six screens wide and one
        // high.
        Assert.Equal(new[] { "6x1", "8x1", "5x2", "10x1", "4x2", "7x1", "6x2", "12x1", "3x2", "9x1" }, a.Levels.Select(l => l.WidthChunks + "x" + l.HeightChunks));
        Assert.Equal(new[] { 4, 5, 3, 4, 5, 3, 4, 5, 3, 5 }, a.Levels.Select(l => l.Enemies.Count));
        Assert.All(a.Levels, l => Assert.Equal(4, l.Objects.Count));
        // Entities lie on several screens of each level.
        Assert.All(a.Levels, l => Assert.True(l.Enemies.Select(e => e.WorldX / 256).Distinct().Count() > 1));
        // Comparing the enemy and object counts, level by level, shows that zip and folder load
        // into the same project.
        Assert.Equal(a.Levels.Select(l => l.Enemies.Count + "/" + l.Objects.Count), b.Levels.Select(l => l.Enemies.Count + "/" + l.Objects.Count));
        // Level 1's door kit: a BULLET door and its sign beside it.
        Assert.Contains(a.Levels[0].Objects, o => o.Type == 0x40 && o.Subtype == 0x18 && o.WorldX == 320 && o.WorldY == 80);
        // The sign is the object 48 pixels to the right of the door, at X 368 against the door's
        // 320.
        Assert.Contains(a.Levels[0].Objects, o => o.Type == 0x49 && o.WorldX == 368);
    }

    /// <summary>
    /// Each test edits this dictionary and its byte arrays before LoadFolder writes them out.
    /// </summary>
    private static Dictionary<string, byte[]> Files() => StandInRomSet.Build();

    /// <summary>
    /// Every entry is written under its key as the file name, in a fresh TempDir, so each test's
    /// altered set sits in a folder of its own.
    /// </summary>
    private static RomLoadResult LoadFolder(Dictionary<string, byte[]> files, string name)
    {
        string dir = TestSupport.TempDir(name);
        foreach (var kv in files) File.WriteAllBytes(Path.Combine(dir, kv.Key), kv.Value);
        return RomValidator.LoadAndValidateRev3(dir);
    }

    [Fact]
    public void MissingFileIsReported()
    {
        var files = Files();
        files.Remove("rt1_9.12h");
        var load = LoadFolder(files, "missing");
        Assert.False(load.Success);
        Assert.Contains("Arquivos da Rev 3 ausentes", load.ErrorMessage);
        Assert.Contains("rt1_9.12h (Sprites Bank 0)", load.ErrorMessage);
    }

    [Fact]
    public void WrongSizeIsReported()
    {
        var files = Files();
        // The file becomes 64 bytes long where 32 are expected, and the message names both sizes.
        files["rt1-5.6u"] = new byte[64];
        var load = LoadFolder(files, "size");
        Assert.False(load.Success);
        Assert.Contains("rt1-5.6u: esperado 32 bytes, encontrado 64 bytes", load.ErrorMessage);
    }

    [Fact]
    public void ReadOnlyFileWithOtherCrcIsRefused()
    {
        var files = Files();
        // XOR with 0x55 changes one byte but keeps the size, so only the CRC check can catch it,
        // and for this file the validator refuses the set.
        files["rt1_21.f3"][100] ^= 0x55;
        var load = LoadFolder(files, "crc");
        Assert.False(load.Success);
        Assert.Contains("rt1_21.f3: CRC", load.ErrorMessage);
    }

    [Fact]
    public void EditableFileWithOtherCrcLoadsAsModified()
    {
        var files = Files();
        // The same kind of one-byte change in rt1_17.f1 is accepted, but the set then counts as
        // modified rather than clean and gets the other status title.
        files["rt1_17.f1"][0xFFF0] ^= 0x55;
        var load = LoadFolder(files, "modified");
        Assert.True(load.Success, load.ErrorMessage);
        Assert.False(load.IsCleanOriginalRev3);
        Assert.Equal("Rolling Thunder (Rev 3) — ROM Modificada Carregada", load.StatusTitle);
    }

    [Fact]
    public void OtherRevisionIsNamedInTheReport()
    {
        var files = Files();
        // The Rev 3 bytes are placed under the Rev 2 file name, so the revision the report names
        // comes from the file name.
        files["rt2_1.9c"] = files["rt3_1b.9c"];
        files.Remove("rt3_1b.9c");
        var load = LoadFolder(files, "rev2");
        Assert.False(load.Success);
        Assert.Contains("Revisão incompatível detectada: Rolling Thunder (Rev 2 / rthunder2)", load.ErrorMessage);
    }

    [Fact]
    public void WrongVectorsAreRefused()
    {
        var files = Files();
        // A single flipped bit at 0x7FF9 is enough for the 6809 signature check to refuse the set.
        files["rt3_2b.12c"][0x7FF9] ^= 0x01;
        var load = LoadFolder(files, "vectors");
        Assert.False(load.Success);
        Assert.Contains("Assinatura binária de código 6809 inválida", load.ErrorMessage);
    }

    [Fact]
    public void PathThatIsNeitherZipNorFolderIsRefused()
    {
        // The path exists but is a text file, so it is neither a zip nor a folder.
        string text = Path.Combine(TestSupport.TempDir("plain"), "rthunder.txt");
        File.WriteAllText(text, "x");
        var load = RomValidator.LoadAndValidateRev3(text);
        Assert.False(load.Success);
        Assert.StartsWith("Arquivo ou pasta inválido", load.ErrorMessage);
    }
}
