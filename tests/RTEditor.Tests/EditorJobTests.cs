/*
 * Exercises the editor features around the canvas by working MainForm's real controls, menu items,
 * palettes and dialogs, then checking the project model, the canvas cache, the palettes and the
 * per-level undo stacks. The nested Rig wraps one form per test, reads private fields by name on
 * each access, and can show the form so that canvas repaints get counted. The shared helpers
 * compare bitmaps pixel by pixel and check that the block palette matches a fresh render of the
 * current layer's library in a given tile bank. Dialog tests pass WithDialogs one handler per
 * dialog, in the order the dialogs open, and use the titles it returns.
 */
using RTEditor.Core;
using RTEditor.UI;
using Xunit;

namespace RTEditor.Tests;

/// <summary>
/// The editor jobs around the canvas (levels, inspectors, header, block editor, sprites, undo,
/// clearing, PNG export, palettes and keys), each driven through MainForm's own controls, menu
/// items and dialogs as the program builds them.
/// </summary>
public class EditorJobTests
{
    private sealed class Rig : IDisposable
    {
        public readonly MainForm Form;
        private int _repaints;

        /// <summary>
        /// MainForm loaded as NewLoadedForm builds it; shown, it is started as "--load" starts it,
        /// so the canvas is on screen and its repaints (Invalidated) can be counted.
        /// </summary>
        public Rig(bool shown = false)
        {
            // The hidden form is enough for most tests; the shown path is needed only to count
            // Invalidated repaints.
            if (!shown) { Form = TestSupport.NewLoadedForm(); return; }
            Form = new MainForm(TestSupport.NewZip());
            Form.Show();
            // Lets the form finish loading before the fields are read; the project must exist by
            // then.
            Application.DoEvents();
            Assert.NotNull(Project);
            // Counts every invalidation of the canvas; Edit compares this count before and after
            // an edit.
            Canvas.Invalidated += (_, _) => _repaints++;
        }

        public T F<T>(string name) => TestSupport.Field<T>(Form, name);
        public LevelCanvasControl Canvas => F<LevelCanvasControl>("_canvas");
        public RtProject Project => F<RtProject>("_project");
        public RtLevel Level => F<RtLevel>("_currentLevel");
        public int UndoCount => F<Stack<RtLevel>[]>("_undoStacks")[Level.LevelNumber - 1].Count;

        /// <summary>
        /// Searches only the items one level below each top-level menu, and Single needs the text
        /// fragment to match exactly one of them.
        /// </summary>
        public ToolStripMenuItem Menu(string text) => Form.MainMenuStrip!.Items.Cast<ToolStripMenuItem>()
            .SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()).Single(i => i.Text.Contains(text));

        public static void Press(Control c) => TestSupport.Call(c, "OnClick", EventArgs.Empty);

        /// <summary>A left click (or double click) on item <paramref name="idx"/> of a palette grid.</summary>
        public static void Pick(TilePaletteControl palette, int idx, bool twice = false)
        {
            // Clicks 2 pixels inside the item's corner; a double click is this one MouseDown
            // followed by MouseDoubleClick, with no second down.
            var r = (Rectangle)TestSupport.Call(palette, "GetItemRect", idx)!;
            var at = new MouseEventArgs(MouseButtons.Left, 1, r.X + 2, r.Y + 2, 0);
            TestSupport.Call(palette, "OnMouseDown", at);
            if (twice) TestSupport.Call(palette, "OnMouseDoubleClick", at);
        }

        /// <summary>Clicks the entity list row of an enemy or object, as the user locates it.</summary>
        public void Locate(object entity) =>
            F<ListBox>("_lstEntities").SelectedIndex = F<List<object>>("_entityListBacking").IndexOf(entity);

        /// <summary>Runs an inspector edit and checks it is one undo step and shows on the canvas at once.</summary>
        public void Edit(Action edit)
        {
            // Both counts are read before the edit; it must add exactly one undo step and at least
            // one repaint.
            int undo = UndoCount, repaints = _repaints;
            edit();
            Assert.Equal(undo + 1, UndoCount);
            Assert.True(_repaints > repaints, "o canvas não foi redesenhado");
        }

        public void Dispose() => Form.Dispose();
    }

    private static bool Same(Bitmap a, Bitmap b, int step = 1)
    {
        // Images of different sizes never match; with step above 1 only every step-th row and
        // column is compared.
        if (a.Size != b.Size) return false;
        for (int y = 0; y < a.Height; y += step)
            for (int x = 0; x < a.Width; x += step)
                if (a.GetPixel(x, y) != b.GetPixel(x, y)) return false;
        return true;
    }

    /// <summary>The block palette shows the current layer's library drawn with this tile bank.</summary>
    private static void AssertBlockPalette(Rig r, int bank)
    {
        // The library follows the layer combo, so after a layer switch the check covers the new
        // layer.
        var lib = r.Project.MetatileLibraries[r.F<ComboBox>("_cmbBgLayer").SelectedIndex];
        var items = TestSupport.Field<List<PaletteGridItem>>(r.F<TilePaletteControl>("_metatilePalette"), "_items");
        // Item count must equal library size before images are compared index by index at full
        // resolution.
        Assert.Equal(lib.Count, items.Count);
        for (int i = 0; i < lib.Count; i++)
        {
            using var fresh = r.Project.Gfx.RenderMetatileThumbnail(lib[i], bank, true);
            Assert.True(Same(fresh, items[i].Image), $"bloco #{i} não está no banco {bank}");
        }
    }

    [Fact]
    public void SwitchLevel_ComboAndArrows_EverythingFollowsTheLevelAndItsTileBank()
    {
        using var r = new Rig();
        var combo = r.F<ComboBox>("_cmbLevels");
        var buttons = TestSupport.Controls(r.Form).OfType<Button>().ToList();
        void Shows(int number, int bank)
        {
            var level = r.Level;
            // The level combo is zero-based, so level number n sits at index n − 1.
            Assert.Equal((number, bank, number - 1), (level.LevelNumber, (int)level.TileBank, combo.SelectedIndex));
            // Canvas and minimap must hold the same level object the form holds, not a copy with
            // equal contents.
            Assert.Same(level, TestSupport.Field<RtLevel>(r.Canvas, "_level"));
            Assert.Equal(new Size(level.PixelWidth, level.PixelHeight), r.Canvas.CachedBackground!.Size);
            Assert.Same(level, TestSupport.Field<RtLevel>(r.F<LevelMinimapControl>("_minimap"), "_level"));
            Assert.Equal(level.Enemies.Count + level.Objects.Count, r.F<ListBox>("_lstEntities").Items.Count);
            Assert.StartsWith("🗺 " + level.DisplayName, r.F<Label>("_lblSelectedTitle").Text);
            Assert.Equal(bank, r.F<ComboBox>("_cmbLvlTileBank").SelectedIndex);
            AssertBlockPalette(r, bank);
        }
        // O bloco 0 difere entre os bancos, então uma paleta no banco errado não passa
        var block0 = r.Project.MetatileLibraries[0][0];
        // Guard: if block 0 looked the same in both banks, AssertBlockPalette could not catch a
        // palette drawn in the wrong bank.
        using (Bitmap b0 = r.Project.Gfx.RenderMetatileThumbnail(block0, 0), b1 = r.Project.Gfx.RenderMetatileThumbnail(block0, 1))
            Assert.False(Same(b0, b1));

        combo.SelectedIndex = 2;
        Shows(3, 1);
        // The arrow buttons step one level; from level 4, two steps back reach level 2, which is
        // in bank 0.
        Rig.Press(buttons.Single(b => b.Text == "▶"));
        Shows(4, 1);
        Rig.Press(buttons.Single(b => b.Text == "◀"));
        Rig.Press(buttons.Single(b => b.Text == "◀"));
        Shows(2, 0);
        combo.SelectedIndex = 8;
        Shows(9, 1);
    }

    [Fact]
    public void EnemyInspector_EachFieldChangesTheSelectedEnemy_AndTheCanvasShowsIt()
    {
        using var r = new Rig(shown: true);
        var e = r.Level.Enemies[0];
        r.Locate(e);
        Assert.Same(e, r.Canvas.SelectedEnemy);
        Assert.True(r.F<Panel>("_pnlEnemyProps").Visible);
        bool left = e.FacingLeft;

        // Each inspector control writes straight into the selected enemy; type index 2 is expected
        // to become type 0x0C.
        r.Edit(() => r.F<ComboBox>("_cmbInsEnemyType").SelectedIndex = 2);
        Assert.Equal(0x0C, e.Type);
        r.Edit(() => r.F<NumericUpDown>("_nudInsEnemyVariant").Value = 2);
        Assert.Equal(2, e.ColorVariant);
        r.Edit(() => r.F<CheckBox>("_chkInsEnemyLeft").Checked = !left);
        Assert.Equal(!left, e.FacingLeft);
        // The pose is picked to differ from the current InitState, so the edit is a real change
        // and can record its undo step.
        int pose = Enumerable.Range(0, RtCatalog.EnemyPoses.Count).First(i => RtCatalog.EnemyPoses[i].Byte != e.InitState);
        r.Edit(() => r.F<ComboBox>("_cmbInsEnemyPose").SelectedIndex = pose);
        Assert.Equal(RtCatalog.EnemyPoses[pose].Byte, e.InitState);
        // The raw state field overrides the pose just chosen.
        r.Edit(() => r.F<NumericUpDown>("_nudInsEnemyStateRaw").Value = 0x21);
        Assert.Equal(0x21, e.InitState);
        r.Edit(() => r.F<NumericUpDown>("_nudInsEnemyX").Value = 400);
        r.Edit(() => r.F<NumericUpDown>("_nudInsEnemyY").Value = 77);
        Assert.Equal((400, 77), (e.WorldX, e.WorldY));
        r.Edit(() => r.F<ComboBox>("_cmbInsEnemyPlane").SelectedIndex = 2);
        Assert.Equal(0xC0, e.FloorPlane);
        r.Edit(() => r.F<NumericUpDown>("_nudInsEnemyParam2").Value = 0x13);
        r.Edit(() => r.F<NumericUpDown>("_nudInsEnemyParam3").Value = 0x44);
        // ColorVariant is expected to read 3 after the Param2 and Param3 edits, not the 2 set
        // earlier.
        Assert.Equal((0x13, 0x44, 3), (e.Param2, e.Param3, e.ColorVariant));
        // The later edits must leave the earlier fields as they were set.
        Assert.Equal((0x0C, 0x21, 400, 77, 0xC0), (e.Type, e.InitState, e.WorldX, e.WorldY, e.FloorPlane));
    }

    [Fact]
    public void ObjectInspector_EachFieldAndAjustarYPortaChangeTheSelectedObject()
    {
        using var r = new Rig(shown: true);
        var o = r.Level.Objects.First(x => x.IsDoor);
        r.Locate(o);
        Assert.Same(o, r.Canvas.SelectedObject);
        Assert.True(r.F<Panel>("_pnlObjectProps").Visible);
        // The reward mode is picked to differ from the Subtype's bits 0x38, so the combo change is
        // a real edit.
        int reward = Enumerable.Range(0, RtCatalog.DoorRewardModes.Count).First(i => RtCatalog.DoorRewardModes[i].Byte != (o.Subtype & 0x38));
        int sub = o.Subtype;

        r.Edit(() => r.F<ComboBox>("_cmbInsObjType").SelectedIndex = 1);
        Assert.Equal(0x41, o.Type);
        r.Edit(() => r.F<ComboBox>("_cmbInsDoorReward").SelectedIndex = reward);
        // Only bits 0x38 are replaced, e.g. Subtype 0x09 with mode byte 0x10 gives 0x19.
        Assert.Equal((sub & ~0x38) | RtCatalog.DoorRewardModes[reward].Byte, o.Subtype);
        sub = o.Subtype;
        r.Edit(() => r.F<CheckBox>("_chkInsDoorUpperBit").Checked = true);
        // The checkbox sets bit 0x04 and also moves the object to plane 0x40.
        Assert.Equal((sub | 0x04, 0x40), (o.Subtype, (int)o.FloorPlane));
        r.Edit(() => r.F<NumericUpDown>("_nudInsObjSubRaw").Value = 0x19);
        Assert.Equal(0x19, o.Subtype);
        r.Edit(() => r.F<ComboBox>("_cmbInsObjPlane").SelectedIndex = 0);
        Assert.Equal(0x80, o.FloorPlane);
        r.Edit(() => r.F<NumericUpDown>("_nudInsObjX").Value = 203);
        r.Edit(() => r.F<NumericUpDown>("_nudInsObjY").Value = 70);
        Assert.Equal((203, 70), (o.WorldX, o.WorldY));

        // X 203 -> 208 (grade de 16); Y 70 -> linha (70+16)/32 = 2 da tela 0 -> 63
        var snap = TestSupport.Controls(r.F<Panel>("_pnlObjectProps")).OfType<Button>().Single(b => b.Text.Contains("Ajustar Y Porta"));
        // The snap must update the numeric fields too, not only the object.
        r.Edit(() => Rig.Press(snap));
        Assert.Equal((208, 63), (o.WorldX, o.WorldY));
        Assert.Equal((208, 63), ((int)r.F<NumericUpDown>("_nudInsObjX").Value, (int)r.F<NumericUpDown>("_nudInsObjY").Value));
    }

    [Fact]
    public void LevelHeader_FieldsAndTileBankChangeTheLevel()
    {
        using var r = new Rig();
        r.F<ComboBox>("_cmbLevels").SelectedIndex = 2;
        var level = r.Level;
        int undo = r.UndoCount;
        // Fase 3 (5x2): início (0,0), checkpoint (2,0), fim (4,0) no conjunto substituto
        r.F<NumericUpDown>("_nudLvlStartX").Value = 1;
        r.F<NumericUpDown>("_nudLvlStartY").Value = 1;
        r.F<NumericUpDown>("_nudLvlCheckX").Value = 3;
        r.F<NumericUpDown>("_nudLvlCheckY").Value = 1;
        r.F<NumericUpDown>("_nudLvlEndX").Value = 3;
        r.F<NumericUpDown>("_nudLvlEndY").Value = 1;
        Assert.Equal((1, 1, 3, 1, 3, 1), (level.StartChunkX, level.StartChunkY, level.CheckpointChunkX, level.CheckpointChunkY, level.EndChunkX, level.EndChunkY));
        // Each of the six header fields records its own undo step.
        Assert.Equal(undo + 6, r.UndoCount);

        r.F<ComboBox>("_cmbLvlTileBank").SelectedIndex = 0;
        Assert.Equal(0, level.TileBank);
        Assert.Equal(undo + 7, r.UndoCount);
        using (var fresh = r.Project.Gfx.RenderLevelBackground(level, r.Project.MetatileLibraries, true, true, true, false))
            Assert.True(Same(fresh, r.Canvas.CachedBackground!, 5));
        AssertBlockPalette(r, 0);

        r.F<CheckBox>("_chkSyncDifficulties").Checked = false;
        // This is a project setting, and no undo step is checked for it.
        Assert.False(r.Project.SyncEnemiesToBothDifficulties);
    }

    [Fact]
    public void BlockEditor_PaintEyedropper_UpdateSaveAsNewAndCancel()
    {
        using var r = new Rig();
        var p = r.Project;
        var lib0 = p.MetatileLibraries[0];
        // Looks only at layer 0 of each chunk's 64 cells, with k % 8 as block column and k / 8 as
        // block row.
        bool Uses(RtLevel l, int block) => l.Chunks.Cast<RtChunkCell>().Any(c => Enumerable.Range(0, 64).Any(k => c.MetatileIds[0, k % 8, k / 8] == block));
        // Um bloco da fase 1 que uma fase do banco 1 também usa
        var other = p.Levels.First(l => l.TileBank == 1);
        // A block shared with a bank-1 level, so an edit must show in both levels; First fails the
        // test if no such block exists.
        int id = Enumerable.Range(0, lib0.Count).First(i => Uses(r.Level, i) && Uses(other, i));
        using var otherBefore = p.Gfx.RenderLevelBackground(other, p.MetatileLibraries, true, true, true, false);
        var source = lib0[id].GetTile(3, 3);
        var first = lib0[id].GetTile(0, 0);
        var palette = r.F<TilePaletteControl>("_metatilePalette");
        var button = TestSupport.Controls(r.Form).OfType<Button>().Single(b => b.Text.StartsWith("✏ Editar / Criar Bloco"));
        palette.SelectedIndex = id;
        int undo = r.UndoCount;

        // Pinta a célula (0, 0) com o tile 0x30 (janela), conta-gotas na (3, 3), pinta a (1, 0)
        void Paint(Form dlg, (byte, byte) picked)
        {
            var canvas = TestSupport.Field<Panel>(dlg, "_metaCanvas");
            void Mouse(MouseButtons b, int col, int row) =>
                TestSupport.Call(canvas, "OnMouseDown", new MouseEventArgs(b, 1, col * 56 + 20, row * 56 + 20, 0));
            Rig.Pick(TestSupport.Field<TilePaletteControl>(dlg, "_tilePicker"), 0x30);
            Mouse(MouseButtons.Left, 0, 0);
            // The right click is the eyedropper; it must load the picked cell's code and attribute
            // into the two numeric fields before (1, 0) is painted with them.
            Mouse(MouseButtons.Right, 3, 3);
            Assert.Equal(picked, ((byte)TestSupport.Field<NumericUpDown>(dlg, "_nudRawCode").Value, (byte)TestSupport.Field<NumericUpDown>(dlg, "_nudAttr").Value));
            Mouse(MouseButtons.Left, 1, 0);
        }

        // Cancelar (botão da aba Blocos): nada muda
        byte[] before = (byte[])lib0[id].RawBytes.Clone();
        // The dialog is opened from the Blocks tab button and its edits are dropped on cancel.
        TestSupport.WithDialogs(() => Rig.Press(button), d => { Paint(d, source); TestSupport.Click(d, "Cancelar"); });
        Assert.Equal(before, lib0[id].RawBytes);
        Assert.Equal(undo, r.UndoCount);

        // Atualizar o existente (duplo clique na paleta): toda fase que usa o bloco muda
        var titles = TestSupport.WithDialogs(() => Rig.Pick(palette, id, twice: true), d => { Paint(d, source); TestSupport.Click(d, "Atualizar Metatile Existente"); });
        // The title shows the id in three digits, e.g. id 7 gives "#007".
        Assert.Equal($"Editor de Metatile 32x32 — Camada 0 (ID #{id:D3})", Assert.Single(titles));
        // Cell (0, 0) takes code 0x30 but is expected to keep the attribute it had.
        Assert.Equal((0x30, first.Attr), lib0[id].GetTile(0, 0));
        Assert.Equal(source, lib0[id].GetTile(1, 0));
        Assert.Equal(undo + 1, r.UndoCount);
        using (var fresh = p.Gfx.RenderLevelBackground(r.Level, p.MetatileLibraries, true, true, true, false))
            Assert.True(Same(fresh, r.Canvas.CachedBackground!, 3));
        using (var otherAfter = p.Gfx.RenderLevelBackground(other, p.MetatileLibraries, true, true, true, false))
            Assert.False(Same(otherBefore, otherAfter));
        AssertBlockPalette(r, r.Level.TileBank);

        // Salvar como novo, na camada 1: entra no fim da paleta dessa camada, o original fica
        r.F<ComboBox>("_cmbBgLayer").SelectedIndex = 1;
        var lib1 = p.MetatileLibraries[1];
        // from is whatever the palette selects after the switch to layer 1, and it is the block
        // the dialog opens on.
        int count0 = lib0.Count, count1 = lib1.Count, from = palette.SelectedIndex;
        before = (byte[])lib1[from].RawBytes.Clone();
        TestSupport.WithDialogs(() => Rig.Press(button), d => { Paint(d, lib1[from].GetTile(3, 3)); TestSupport.Click(d, "Salvar como NOVO Metatile"); });
        var added = lib1[count1];
        // The new block is appended to layer 1 only, with Id equal to the old count and
        // OriginalRomOffset 0xFFFF; layer 0 keeps its count.
        Assert.Equal((count0, count1 + 1, count1, 0xFFFF), (lib0.Count, lib1.Count, added.Id, (int)added.OriginalRomOffset));
        Assert.Equal(0x30, added.GetTile(0, 0).TileCode);
        Assert.Equal(before, lib1[from].RawBytes);
        // The canvas brush and the palette both move to the new block.
        Assert.Equal((count1, count1), (r.Canvas.ActiveMetatileId, palette.SelectedIndex));
        AssertBlockPalette(r, r.Level.TileBank);
        Assert.Equal(undo + 2, r.UndoCount);
    }

    [Fact]
    public void SpriteGallery_BankPaletteAndFlips()
    {
        using var r = new Rig();
        var gfx = r.Project.Gfx;
        var items = () => TestSupport.Field<List<PaletteGridItem>>(r.F<TilePaletteControl>("_rawSpritePalette"), "_items");
        void Shows(int bank, int pal, bool fx, bool fy)
        {
            // Each bank holds 128 sprites; item t is hardware sprite bank × 128 + t, e.g. bank 3
            // item 5 is sprite 389.
            Assert.Equal(128, items().Count);
            Assert.Equal($"{bank}:05", items()[5].Label);
            // Samples items 0, 5, 10, 15 and 20 against fresh renders.
            for (int t = 0; t < 24; t += 5)
            {
                using var fresh = gfx.RenderRawHardwareSprite(bank * 128 + t, pal, fx, fy);
                Assert.True(Same(fresh, items()[t].Image), $"sprite {bank}:{t:X2}");
            }
        }
        Shows(0, 2, false, false);
        // Kept before any change, as the reference for the palette and flip checks.
        using var plain = (Bitmap)items()[0].Image.Clone();

        r.F<NumericUpDown>("_nudSprPalette").Value = 5;
        Shows(0, 5, false, false);
        Assert.False(Same(plain, items()[0].Image));
        r.F<NumericUpDown>("_nudSprPalette").Value = 2;
        r.F<CheckBox>("_chkSprFlipX").Checked = true;
        Shows(0, 2, true, false);
        r.F<CheckBox>("_chkSprFlipY").Checked = true;
        Shows(0, 2, true, true);
        // Espelhado nos dois eixos: o pixel (x, y) vem de (31-x, 31-y)
        for (int i = 0; i < 32 * 32; i += 7)
            Assert.Equal(plain.GetPixel(31 - i % 32, 31 - i / 32), items()[0].Image.GetPixel(i % 32, i / 32));
        r.F<NumericUpDown>("_nudSprBank").Value = 3;
        Shows(3, 2, true, true);
    }

    [Fact]
    public void UndoRedo_EditMenu_EachLevelKeepsItsOwnHistory()
    {
        using var r = new Rig();
        var undo = r.Menu("Desfazer");
        var redo = r.Menu("Refazer");
        Assert.Equal((Keys.Control | Keys.Z, Keys.Control | Keys.Y), (undo.ShortcutKeys, redo.ShortcutKeys));
        var combo = r.F<ComboBox>("_cmbLevels");
        var l1 = r.Level;
        r.F<NumericUpDown>("_nudLvlStartX").Value = 2;
        combo.SelectedIndex = 3;
        var l4 = r.Level;
        // One edit on each of two levels, so each has one step in its own stack.
        r.F<ComboBox>("_cmbLvlTileBank").SelectedIndex = 0;
        Assert.Equal((2, 0), (l1.StartChunkX, l4.TileBank));

        // Undo acts on the current level only: level 4 returns to bank 1, and its cache and
        // palette follow.
        undo.PerformClick();
        Assert.Equal(1, l4.TileBank);
        using (var fresh = r.Project.Gfx.RenderLevelBackground(l4, r.Project.MetatileLibraries, true, true, true, false))
            Assert.True(Same(fresh, r.Canvas.CachedBackground!, 5));
        AssertBlockPalette(r, 1);
        undo.PerformClick(); // nada mais a desfazer na fase 4: a fase 1 fica como está
        Assert.Equal((2, 1), (l1.StartChunkX, l4.TileBank));

        combo.SelectedIndex = 0;
        // Back on level 1, undo restores the start X and the numeric field shows it.
        undo.PerformClick();
        Assert.Equal(0, l1.StartChunkX);
        Assert.Equal(0, (int)r.F<NumericUpDown>("_nudLvlStartX").Value);
        redo.PerformClick();
        Assert.Equal(2, l1.StartChunkX);
        // Redo on level 1 must not touch level 4's redo history.
        Assert.Equal(1, l4.TileBank);

        combo.SelectedIndex = 3;
        // Level 4's redo step was kept through the level switches.
        redo.PerformClick();
        Assert.Equal((2, 0), (l1.StartChunkX, l4.TileBank));
        AssertBlockPalette(r, 0);
    }

    [Fact]
    public void ClearEnemiesAndObjects_AskFirst_AndClearOnlyOnYes()
    {
        using var r = new Rig();
        var level = r.Level;
        // Selects an enemy first, so the test can check that clearing also drops the selection.
        r.Locate(level.Enemies[0]);
        int objects = level.Objects.Count, undo = r.UndoCount;

        var titles = TestSupport.WithDialogs(() => r.Menu("Limpar Todos os Inimigos").PerformClick(), q => TestSupport.Click(q, "Yes"));
        Assert.Equal("Confirmar Limpeza", Assert.Single(titles));
        Assert.Empty(level.Enemies);
        Assert.Null(r.Canvas.SelectedEnemy);
        // The list now holds only the objects.
        Assert.Equal(objects, r.F<ListBox>("_lstEntities").Items.Count);
        Assert.Equal(undo + 1, r.UndoCount);

        // Answering No leaves the objects and adds no undo step.
        TestSupport.WithDialogs(() => r.Menu("Limpar Todos os Objetos").PerformClick(), q => TestSupport.Click(q, "No"));
        Assert.Equal(objects, level.Objects.Count);
        Assert.Equal(undo + 1, r.UndoCount);
        TestSupport.WithDialogs(() => r.Menu("Limpar Todos os Objetos").PerformClick(), q => TestSupport.Click(q, "Yes"));
        Assert.Empty(level.Objects);
        Assert.Empty(r.F<ListBox>("_lstEntities").Items);
        Assert.Equal(undo + 2, r.UndoCount);
    }

    [Fact]
    public void ExportPng_WritesTheLevelWithWhatIsShown()
    {
        using var r = new Rig();
        var level = r.Level;
        // Objetos escondidos pela caixa da barra; inimigos à vista
        r.F<CheckBox>("_chkObjects").Checked = false;
        string png = Path.Combine(TestSupport.TempDir("png"), "nivel1.png");

        var titles = TestSupport.WithDialogs(() => r.Menu("Exportar Nível Atual como PNG").PerformClick(),
            save => TestSupport.ChooseFile(save, png), info => TestSupport.Click(info, "OK"));
        Assert.Equal("RTEditor — Exportar PNG", titles[1]);

        using var img = new Bitmap(png);
        var bg = r.Canvas.CachedBackground!;
        Assert.Equal(bg.Size, img.Size);
        using var scratch = new Bitmap(1, 1);
        using var g = Graphics.FromImage(scratch);
        var enemyBox = r.Project.Gfx.DrawEnemyOnGraphics(g, level.Enemies.First(e => e.WorldX > 500), level.PixelHeight);
        var objectBox = r.Project.Gfx.DrawObjectOnGraphics(g, level.Objects.Last(), level.PixelHeight);
        // The two boxes must not overlap, or a drawn enemy could make the hidden object look
        // drawn.
        Assert.False(enemyBox.IntersectsWith(objectBox));
        bool Drawn(Rectangle box)
        {
            box.Intersect(new Rectangle(Point.Empty, bg.Size));
            // Clipped to the image, the box must still hold over 100 pixels so the check has
            // something to compare.
            Assert.True(box.Width * box.Height > 100);
            for (int y = box.Top; y < box.Bottom; y++)
                for (int x = box.Left; x < box.Right; x++)
                    if (img.GetPixel(x, y) != bg.GetPixel(x, y)) return true;
            return false;
        }
        Assert.True(Drawn(enemyBox));
        Assert.False(Drawn(objectBox));
        // Spot check that a pixel near the corner is the plain background.
        Assert.Equal(bg.GetPixel(5, 5), img.GetPixel(5, 5));
    }

    [Fact]
    public void Palettes_ItemsAndKeysSelectToolAndBrush_ScreensFilterByLevel()
    {
        using var r = new Rig();
        var c = r.Canvas;
        // Keys go to the form's handler, not the canvas's.
        void Key(Keys k) => TestSupport.Call(r.Form, "OnKeyDown", new KeyEventArgs(k));

        Rig.Pick(r.F<TilePaletteControl>("_enemyPalette"), 5);
        Assert.Equal((EditorToolMode.PlaceEnemy, RtCatalog.Enemies[5], true), (c.ToolMode, c.ActiveEnemyBrush, r.F<RadioButton>("_rbToolEnemy").Checked));
        r.F<ComboBox>("_cmbNewEnemyDir").SelectedIndex = 1;
        // Direction index 1 is expected to give flag 0x00.
        Assert.Equal(0x00, c.NewEnemyDirectionFlag);

        Key(Keys.V);
        Assert.Equal(EditorToolMode.SelectMoveEntity, c.ToolMode);
        Rig.Pick(r.F<TilePaletteControl>("_objectPalette"), 1);
        Assert.Equal((EditorToolMode.PlaceObject, RtCatalog.Objects[1]), (c.ToolMode, c.ActiveObjectBrush));
        r.F<CheckBox>("_chkAutoSnapDoors").Checked = false;
        Assert.False(c.AutoSnapDoorsAndFloors);

        Rig.Pick(r.F<TilePaletteControl>("_metatilePalette"), 3);
        // Picking a block also sets layer 0, the layer the combo shows.
        Assert.Equal((EditorToolMode.PaintMetatile, 3, 0), (c.ToolMode, c.ActiveMetatileId, c.ActiveBgLayer));

        r.F<ComboBox>("_cmbChunkFilter").SelectedIndex = 3;
        var shown = r.F<List<RtChunkPreset>>("_filteredChunkPresets");
        // Filter index 3 keeps only presets taken from level 3, in the project's order.
        Assert.Equal(r.Project.ChunkPresets.Where(p => p.SourceLevel == 3), shown);
        Assert.NotEmpty(shown);
        Assert.Equal(shown.Count, TestSupport.Field<List<PaletteGridItem>>(r.F<TilePaletteControl>("_chunkPalette"), "_items").Count);
        // The chunk palette index refers to the filtered list, so item 2 is shown[2], not
        // ChunkPresets[2].
        Rig.Pick(r.F<TilePaletteControl>("_chunkPalette"), 2);
        Assert.Equal((EditorToolMode.PaintChunk, shown[2]), (c.ToolMode, c.ActiveChunkBrush));

        var tabs = r.F<TabControl>("_leftTabs");
        foreach (var (k, tab, mode) in new[] { (Keys.E, 0, EditorToolMode.PlaceEnemy), (Keys.O, 1, EditorToolMode.PlaceObject),
                     (Keys.B, 2, EditorToolMode.PaintMetatile), (Keys.C, 3, EditorToolMode.PaintChunk) })
        {
            // V first, so each letter key switches away from select mode to its tab and tool.
            Key(Keys.V);
            Key(k);
            Assert.Equal((tab, mode), (tabs.SelectedIndex, c.ToolMode));
        }
    }
}
