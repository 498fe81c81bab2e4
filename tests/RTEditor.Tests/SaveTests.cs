/*
 * The tests apply edits to an RtProject and write them back through one of two routes: MainForm's
 * private SaveRom, called by reflection, or LevelSerializer.SerializeProjectToRoms, which writes
 * into the byte arrays held in LoadInfo.RomFiles. Saved sets are loaded again and compared field
 * by field with the edited project. A test-only run must measure the edits without changing a
 * single byte. When a ROM area is full the save must throw InvalidOperationException naming the
 * file, with every file left as it was. Other tests cover the MAME launch through a copied
 * MameStandIn assembly, the capacity text in the status bar, Save As, and the question asked on
 * close.
 */
using System.Diagnostics;
using System.Reflection;
using RTEditor.Core;
using RTEditor.Stubs;
using Xunit;

namespace RTEditor.Tests;

public class SaveTests
{
    /// <summary>
    /// Every saved field goes into the key, and the keys are sorted before comparing, so a reloaded
    /// list in a different order still matches.
    /// </summary>
    private static string Key(RtEnemy e) => $"{e.Type}/{e.InitState}/{e.Param2}/{e.Param3}/{e.FloorPlane}/{e.WorldX}/{e.WorldY}";
    private static string Key(RtObject o) => $"{o.Type}/{o.Subtype}/{o.FloorPlane}/{o.WorldX}/{o.WorldY}";

    /// <summary>
    /// Each array is cloned because the serializer writes into the very arrays held by
    /// LoadInfo.RomFiles; a plain reference would change along with them.
    /// </summary>
    private static Dictionary<string, byte[]> Snapshot(RtProject p) =>
        p.LoadInfo.RomFiles.ToDictionary(kv => kv.Key, kv => (byte[])kv.Value.Clone());

    private static void AssertSameFiles(Dictionary<string, byte[]> before, RtProject p)
    {
        // Only keys present in the snapshot are checked, byte for byte, and a failure names the
        // file that changed.
        foreach (var kv in before) Assert.True(kv.Value.SequenceEqual(p.LoadInfo.RomFiles[kv.Key]), kv.Key + " mudou");
    }

    /// <summary>A metatile from "Salvar como NOVO Metatile", painted into level 1's first screen.</summary>
    private static RtMetatile AddNewMetatile(RtProject p, int layer)
    {
        var lib = p.MetatileLibraries[layer];
        // Id equals lib.Count, so the new metatile takes the next index. An OriginalRomOffset of
        // 0xFFFF is what the tests expect to stay after a test-only run and to be replaced by a
        // real save.
        var m = new RtMetatile { Layer = layer, Id = lib.Count, OriginalRomOffset = 0xFFFF };
        // The bytes run 1, 8, 15 and onward up to byte 31 = 31*7+1 = 218, all within a byte.
        for (int i = 0; i < 32; i++) m.RawBytes[i] = (byte)(i * 7 + 1);
        lib.Add(m);
        // Placing the new metatile in level 1's first screen means a save has to write it.
        p.Levels[0].Chunks[0, 0].MetatileIds[layer, 2, 2] = m.Id;
        return m;
    }

    [Fact]
    public void SaveRom_WritesEveryEditIntoTheZip_AndKeepsTheOriginalAsBak()
    {
        string zip = TestSupport.NewZip();
        // These are the pre-save bytes that the .bak file must equal.
        byte[] originalZip = File.ReadAllBytes(zip);
        using var form = TestSupport.NewLoadedForm(zip);
        var p = TestSupport.Field<RtProject>(form, "_project");
        // A second fresh copy keeps untouched program ROMs, used below to tell which of them the
        // save changed.
        var original = RomValidator.LoadAndValidateRev3(TestSupport.NewZip()).RomFiles;
        RtLevel l1 = p.Levels[0], l2 = p.Levels[1];

        // The edits cover an added enemy, a moved object, a start chunk, scroll speed bytes, a
        // painted block, a pasted screen and a new metatile.
        l1.Enemies.Add(new RtEnemy { Type = 0x01, InitState = 0x5A, Param2 = 0xA5, Param3 = 0x3C, FloorPlane = 1, WorldX = 300, WorldY = 40 });
        l2.Objects[0].WorldX += 9;
        l1.StartChunkX = 1;
        l1.ScrollSpeedBytes = new byte[] { 1, 2, 3, 4 };
        var lib0 = p.MetatileLibraries[0];
        // Adding 1 and taking the remainder by Count keeps the id valid: the last id, Count-1,
        // wraps round to 0.
        l1.Chunks[1, 0].MetatileIds[0, 3, 4] = (l1.Chunks[1, 0].MetatileIds[0, 3, 4] + 1) % lib0.Count; // bloco pintado
        // Clone gives level 2 its own copy of level 1's last screen rather than sharing that
        // chunk.
        l2.Chunks[0, 0] = l1.Chunks[l1.WidthChunks - 1, 0].Clone();                                        // tela colada
        var newMeta = AddNewMetatile(p, 1);

        // SaveRom(false) is the plain save; on a zip-loaded set it writes over that zip and
        // reports success as a bool.
        Assert.True((bool)TestSupport.Call(form, "SaveRom", false)!);
        Assert.NotEqual(0xFFFF, newMeta.OriginalRomOffset);
        Assert.StartsWith("ROM Livre", TestSupport.Field<ToolStripStatusLabel>(form, "_stsCapacity").Text);
        Assert.Equal(originalZip, File.ReadAllBytes(zip + ".bak"));

        var load = RomValidator.LoadAndValidateRev3(zip);
        Assert.True(load.Success, load.ErrorMessage);
        Assert.False(load.IsCleanOriginalRev3);
        var r = LevelSerializer.LoadProject(load);
        for (int i = 0; i < 10; i++)
        {
            RtLevel a = p.Levels[i], b = r.Levels[i];
            Assert.Equal(a.Enemies.Select(Key).OrderBy(k => k), b.Enemies.Select(Key).OrderBy(k => k));
            Assert.Equal(a.Objects.Select(Key).OrderBy(k => k), b.Objects.Select(Key).OrderBy(k => k));
            Assert.Equal(new[] { a.TileBank, a.StartChunkX, a.StartChunkY, a.CheckpointChunkX, a.CheckpointChunkY, a.EndChunkX, a.EndChunkY },
                         new[] { b.TileBank, b.StartChunkX, b.StartChunkY, b.CheckpointChunkX, b.CheckpointChunkY, b.EndChunkX, b.EndChunkY });
            Assert.Equal(a.ScrollSpeedBytes, b.ScrollSpeedBytes);
            // Every block of every screen draws the same 32 bytes as in the edited project.
            for (int cx = 0; cx < a.WidthChunks; cx++)
            for (int cy = 0; cy < a.HeightChunks; cy++)
            for (int l = 0; l < 3; l++)
            for (int t = 0; t < 64; t++)
                Assert.Equal(p.MetatileLibraries[l][a.Chunks[cx, cy].MetatileIds[l, t % 8, t / 8]].RawBytes,
                             r.MetatileLibraries[l][b.Chunks[cx, cy].MetatileIds[l, t % 8, t / 8]].RawBytes);
        }

        // The 6809 program ROMs that changed carry a fixed checksum: 8-bit sum 0x01.
        var changed = new[] { "rt3_1b.9c", "rt3_2b.12c" }.Where(n => !original[n].SequenceEqual(load.RomFiles[n])).ToList();
        // rt3_1b.9c has to change; rt3_2b.12c is checked only if it changed.
        Assert.Contains("rt3_1b.9c", changed);
        // The int sum is masked to its low byte, so a total of 0x3A01 passes as 0x01.
        foreach (string n in changed) Assert.Equal(0x01, load.RomFiles[n].Sum(x => x) & 0xFF);
    }

    [Fact]
    public void TestOnly_MeasuresTheEdits_AndChangesNothing()
    {
        var p = TestSupport.LoadProject(TestSupport.NewZip());
        var before = Snapshot(p);
        // stats0 is the baseline measured before any edit.
        var stats0 = LevelSerializer.SerializeProjectToRoms(p, isTestOnly: true);
        p.Levels[0].Enemies.Add(new RtEnemy { WorldX = 10, WorldY = 10 });
        var newMeta = AddNewMetatile(p, 2);

        var stats = LevelSerializer.SerializeProjectToRoms(p, isTestOnly: true);

        Assert.True(stats.EnemyBankUsedBytes > stats0.EnemyBankUsedBytes);
        // The new layer-2 metatile has to take one of the free slots.
        Assert.True(stats.LayerChunkFreeSlots[2] < stats0.LayerChunkFreeSlots[2]);
        Assert.Equal(0xFFFF, newMeta.OriginalRomOffset);
        AssertSameFiles(before, p);
    }

    [Fact]
    public void PaintedBlock_AddsOneTileTable_AndUnchangedScreensKeepTheirs()
    {
        var p = TestSupport.LoadProject(TestSupport.NewZip());
        var before = Snapshot(p);
        var ids = p.Levels[0].Chunks[0, 0].MetatileIds;
        // One block of layer 0 in level 1's first screen is painted with the next id.
        ids[0, 5, 5] = (ids[0, 5, 5] + 1) % p.MetatileLibraries[0].Count;

        LevelSerializer.SerializeProjectToRoms(p, isTestOnly: false);

        byte[] layer0 = p.LoadInfo.RomFiles["rt1_17.f1"];
        int changed = Enumerable.Range(0, layer0.Length).Count(i => layer0[i] != before["rt1_17.f1"][i]);
        // At least one byte of the layer-0 ROM has to change, and no more than 128.
        Assert.InRange(changed, 1, 128);
        // No screen of the other layers changed, so their ROMs keep every byte.
        Assert.Equal(before["rt1_18.h1"], p.LoadInfo.RomFiles["rt1_18.h1"]);
        Assert.Equal(before["rt3_19.k1"], p.LoadInfo.RomFiles["rt3_19.k1"]);
    }

    [Fact]
    public void SecondDifficultySet_IsWrittenWhenSyncIsOn_AndLeftWhenOff()
    {
        // The seven bytes follow the enemy added below, in the order Type, InitState, Param2,
        // Param3, FloorPlane, WorldX and WorldY.
        byte[] record = { 0x01, 0x5A, 0xA5, 0x3C, 0x01, 0x77, 0x66 };
        foreach (bool sync in new[] { true, false })
        {
            var p = TestSupport.LoadProject(TestSupport.NewZip());
            p.SyncEnemiesToBothDifficulties = sync;
            byte[] sub3 = p.LoadInfo.RomFiles["rt3_3.12d"], cpu2 = p.LoadInfo.RomFiles["rt3_2b.12c"];
            // Two bytes are read big-endian and reduced by 0x8000 to a file offset: 0x9A and 0x10
            // would give 0x9A10-0x8000 = 0x1A10.
            int run = ((cpu2[26804] << 8) | cpu2[26805]) - 0x8000;
            // Copies are taken before the save, because sub3 and cpu2 are the same arrays it
            // writes into.
            byte[] bankBefore = sub3.AsSpan(0x6000, 0x2000).ToArray(), runBefore = cpu2.AsSpan(run, 20).ToArray();
            p.Levels[0].Enemies.Add(new RtEnemy { Type = 0x01, InitState = 0x5A, Param2 = 0xA5, Param3 = 0x3C, FloorPlane = 1, WorldX = 0x77, WorldY = 0x66 });

            LevelSerializer.SerializeProjectToRoms(p, isTestOnly: false);

            // The starts run from 0x6000 to 0x7FF9, so the last 7-byte window ends at 0x7FFF,
            // inside the bank.
            bool found = Enumerable.Range(0x6000, 0x2000 - 6).Any(i => sub3.AsSpan(i, 7).SequenceEqual(record));
            Assert.Equal(sync, found);
            if (!sync)
            {
                Assert.Equal(bankBefore, sub3.AsSpan(0x6000, 0x2000).ToArray());
                Assert.Equal(runBefore, cpu2.AsSpan(run, 20).ToArray());
            }
        }
    }

    [Fact]
    public void FullEnemyPool_Throws_AndTheSaveKeepsTheFiles()
    {
        var p = TestSupport.LoadProject(TestSupport.NewZip());
        var before = Snapshot(p);
        // chunk counts every screen of every level. With it stored in Param2, the 32 enemies per
        // screen differ from screen to screen.
        int chunk = 0;
        foreach (var lvl in p.Levels)
            for (int cx = 0; cx < lvl.WidthChunks; cx++)
            for (int cy = 0; cy < lvl.HeightChunks; cy++, chunk++)
            for (int k = 0; k < 32; k++)
                lvl.Enemies.Add(new RtEnemy { Param2 = (byte)chunk, WorldX = cx * 256 + k, WorldY = cy * 256 + 8 });

        // The throw names the enemy ROM, and AssertSameFiles confirms that nothing was written
        // before it.
        var ex = Assert.Throws<InvalidOperationException>(() => LevelSerializer.SerializeProjectToRoms(p, isTestOnly: false));
        Assert.Contains("rt3_3.12d", ex.Message);
        AssertSameFiles(before, p);
    }

    [Fact]
    public void FullLayerRom_Throws_AndTheSaveKeepsTheFiles()
    {
        var p = TestSupport.LoadProject(TestSupport.NewZip());
        // No run of 0xFF left in layer 0's ROM: no room for a new tile table.
        byte[] layer0 = p.LoadInfo.RomFiles["rt1_17.f1"];
        // Replacing every 0xFF with 0 leaves no free run. The snapshot is taken after this, so
        // only the save itself is checked.
        for (int i = 0; i < layer0.Length; i++) if (layer0[i] == 0xFF) layer0[i] = 0;
        var before = Snapshot(p);
        var ids = p.Levels[0].Chunks[0, 0].MetatileIds;
        ids[0, 5, 5] = (ids[0, 5, 5] + 1) % p.MetatileLibraries[0].Count;

        var ex = Assert.Throws<InvalidOperationException>(() => LevelSerializer.SerializeProjectToRoms(p, isTestOnly: false));
        Assert.Contains("rt1_17.f1", ex.Message);
        AssertSameFiles(before, p);
    }

    [Fact]
    public void TestInMame_StartsTheMameStandInOnTheSavedSet()
    {
        string zip = TestSupport.NewZip();
        using var form = TestSupport.NewLoadedForm(zip);
        // Moving one object makes the saved rt3_1b.9c differ, which the CRC check below relies on.
        TestSupport.Field<RtProject>(form, "_project").Levels[0].Objects[0].WorldX += 5;
        Assert.True((bool)TestSupport.Call(form, "SaveRom", false)!);
        string mame = Path.Combine(TestSupport.TempDir("mame"), "mame.exe");
        // The MameStandIn assembly is copied as mame.exe into a folder of its own, where the test
        // then looks for mame.log.
        File.Copy(typeof(MameStandIn).Assembly.Location, mame);

        // The configured path does not exist here, so F5 first asks for the executable.
        TestSupport.WithDialogs(() => TestSupport.Call(form, "TestInMame"), d => TestSupport.ChooseFile(d, mame));

        string log = Path.Combine(Path.GetDirectoryName(mame)!, "mame.log");
        var sw = Stopwatch.StartNew();
        while (!File.Exists(log) && sw.Elapsed.TotalSeconds < 30) Thread.Sleep(200);
        Thread.Sleep(300);
        string text = File.ReadAllText(log);
        // The log must name the zip and this CRC as eight lowercase hex digits, such as "CRC
        // 0000abcd".
        uint crc = RomValidator.ComputeCrc32(RomValidator.LoadAndValidateRev3(zip).RomFiles["rt3_1b.9c"]);
        Assert.NotEqual(0x7D252A1Bu, crc);
        Assert.Contains(zip, text);
        Assert.Contains($"CRC {crc:x8}", text);
    }

    [Fact]
    public void TestInMame_ShowsWhyTheTempZipCouldNotBeWritten()
    {
        using var form = TestSupport.NewLoadedForm(TestSupport.Folder());
        string mame = Path.Combine(TestSupport.TempDir("mame"), "mame.exe");
        File.Copy(typeof(MameStandIn).Assembly.Location, mame);
        // A folder where the temp zip goes makes its write fail.
        string temp = Path.Combine(Path.GetTempPath(), "RTEditor_MameTest", "rthunder.zip");
        if (File.Exists(temp)) File.Delete(temp);
        Directory.CreateDirectory(temp);
        try
        {
            // The first answer picks mame.exe and the second clicks OK on the error box, whose
            // title is titles[1].
            var titles = TestSupport.WithDialogs(() => TestSupport.Call(form, "TestInMame"), d => TestSupport.ChooseFile(d, mame), d => TestSupport.Click(d, "OK"));
            Assert.Equal("RTEditor — Testar no MAME", titles[1]);
            // With no log written, the program was never started.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(mame)!, "mame.log")));
        }
        finally { Directory.Delete(temp); }
    }

    [Fact]
    public void StatusBarShowsFreeRoomAfterEachEditOrWhyItNoLongerFits()
    {
        using var form = TestSupport.NewLoadedForm();
        var status = TestSupport.Field<ToolStripStatusLabel>(form, "_stsCapacity");
        var canvas = TestSupport.Field<RTEditor.UI.LevelCanvasControl>(form, "_canvas");
        var project = TestSupport.Field<RtProject>(form, "_project");
        string before = status.Text;

        canvas.ToolMode = EditorToolMode.PlaceEnemy;
        // In PlaceEnemy mode a left click at (20, 400) adds an enemy, and the status text is
        // refreshed with the free room.
        TestSupport.Call(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 20, 400, 0));
        Assert.StartsWith("ROM Livre — Inimigos: ", status.Text);
        Assert.NotEqual(before, status.Text);

        // 32 different enemies (the most a screen holds) on every screen of every level.
        foreach (var l in project.Levels)
            for (int i = 0; i < l.WidthChunks * 32; i++) l.Enemies.Add(new RtEnemy { WorldX = i * 8, WorldY = i % 200 });
        TestSupport.Call(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 60, 400, 0));
        // The next click finds the enemy ROM over capacity and shows this exact warning.
        Assert.Equal("⚠ Limite de Memória ROM: Espaço da ROM de Inimigos (rt3_3.12d) esgotado! Remova alguns inimigos antes de salvar.", status.Text);
    }

    [Fact]
    public void SaveAsAndAFolderSetAskForAZip()
    {
        using var form = TestSupport.NewLoadedForm(TestSupport.Folder());
        TestSupport.Field<RtProject>(form, "_project").Levels[2].EndChunkX = 2;
        string target = Path.Combine(TestSupport.TempDir("saveas"), "rthunder.zip");
        // Ctrl+S on a set loaded from a folder asks where to write the zip.
        var titles = TestSupport.WithDialogs(() => Assert.True((bool)TestSupport.Call(form, "SaveRom", false)!), d => TestSupport.ChooseFile(d, target));
        Assert.Equal(new[] { "Salvar ROM Rolling Thunder (Rev 3)" }, titles);
        Assert.Equal(2, TestSupport.LoadProject(target).Levels[2].EndChunkX);

        // Save As writes another zip and leaves the first one as it was.
        string other = Path.Combine(TestSupport.TempDir("saveas2"), "copia.zip");
        TestSupport.Field<RtProject>(form, "_project").Levels[2].EndChunkX = 3;
        // Save As writes the edit, now 3, only into the new file.
        TestSupport.WithDialogs(() => TestSupport.Call(form, "SaveRom", true), d => TestSupport.ChooseFile(d, other));
        Assert.Equal(3, TestSupport.LoadProject(other).Levels[2].EndChunkX);
        Assert.Equal(2, TestSupport.LoadProject(target).Levels[2].EndChunkX);
    }

    [Fact]
    public void PlainSaveAfterSaveAs_WritesTheNewZip()
    {
        string zip = TestSupport.NewZip();
        using var form = TestSupport.NewLoadedForm(zip);
        string other = Path.Combine(TestSupport.TempDir("saveas3"), "copia.zip");
        // After Save As the form targets copia.zip, so the plain save below writes there, no .bak
        // is made beside the first zip, and the title names the new file.
        TestSupport.WithDialogs(() => TestSupport.Call(form, "SaveRom", true), d => TestSupport.ChooseFile(d, other));
        TestSupport.Field<RtProject>(form, "_project").Levels[2].EndChunkX = 2;
        Assert.True((bool)TestSupport.Call(form, "SaveRom", false)!);
        Assert.Equal(2, TestSupport.LoadProject(other).Levels[2].EndChunkX);
        Assert.False(File.Exists(zip + ".bak"));
        Assert.Contains("copia.zip", form.Text);
    }

    [Fact]
    public void ClosingWithUnsavedChangesAsks()
    {
        string zip = TestSupport.NewZip();
        // Shown with the set given, as at start-up, so no welcome question comes first.
        var form = new MainForm(zip);
        form.Show();
        // Calling this leaves the form with unsaved changes, which makes closing ask first.
        TestSupport.Call(form, "ApplyLevelHeaderEdits");
        // Cancel keeps the window open; Yes saves over the zip and closes.
        TestSupport.WithDialogs(form.Close, d => TestSupport.Click(d, "Cancel"));
        Assert.False(form.IsDisposed);
        TestSupport.WithDialogs(form.Close, d => TestSupport.Click(d, "Yes"));
        Assert.True(form.IsDisposed);
        // Answering Yes saved over the zip: a .bak exists and the set is no longer clean.
        Assert.True(File.Exists(zip + ".bak"));
        Assert.False(RomValidator.LoadAndValidateRev3(zip).IsCleanOriginalRev3);
    }
}
