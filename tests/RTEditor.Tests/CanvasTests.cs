/*
 * Drives the level canvas of a loaded MainForm through its own mouse and key handlers, then checks
 * the level data, the canvas selection and the current level's undo stack after each job. The
 * nested Rig reads the form's private fields again on every access, so after a level switch it
 * already sees the new level, canvas state and undo stack. Points are given in top-down level
 * pixels and scaled by the canvas zoom. Entity WorldY counts upward from the level's bottom: the
 * drag test turns a downward move of the mouse into a smaller WorldY.
 */
using RTEditor.Core;
using RTEditor.UI;
using Xunit;

namespace RTEditor.Tests;

/// <summary>
/// The level canvas as MainForm builds and wires it, driven through its own mouse and key
/// handlers on the stand-in set; each job also checks the undo step MainForm records.
/// </summary>
public class CanvasTests
{
    /// <summary>
    /// Each test builds its own Rig, so no form, level or undo history is shared between tests.
    /// </summary>
    private sealed class Rig
    {
        public readonly MainForm Form = TestSupport.NewLoadedForm();

        /// <summary>Level 1 (one screen high), or the level given, e.g. 3: two screens high.</summary>
        public Rig(int level = 1)
        {
            // SwitchToLevel takes a zero-based index, so level 3 passes 2; level 1 is what the
            // loaded form already shows and needs no call.
            if (level != 1) TestSupport.Call(Form, "SwitchToLevel", level - 1);
        }

        public LevelCanvasControl Canvas => TestSupport.Field<LevelCanvasControl>(Form, "_canvas");
        public RtProject Project => TestSupport.Field<RtProject>(Form, "_project");
        public RtLevel Level => TestSupport.Field<RtLevel>(Form, "_currentLevel");
        /// <summary>
        /// The history is one stack per level, indexed by LevelNumber − 1, so this count covers
        /// only the current level's steps.
        /// </summary>
        public int UndoCount => TestSupport.Field<Stack<RtLevel>[]>(Form, "_undoStacks")[Level.LevelNumber - 1].Count;

        /// <summary>A mouse handler at a point in top-down level pixels (the view starts at 0, 0).</summary>
        public void Mouse(string handler, MouseButtons button, int x, int y) =>
            TestSupport.Call(Canvas, handler, new MouseEventArgs(button, 1, (int)(x * Canvas.Zoom), (int)(y * Canvas.Zoom), 0));

        /// <summary>
        /// Down and up at the same point with no move between, so the canvas sees a click and not a
        /// drag.
        /// </summary>
        public void Click(MouseButtons button, int x, int y)
        {
            Mouse("OnMouseDown", button, x, y);
            Mouse("OnMouseUp", button, x, y);
        }

        public void Key(Keys key) => TestSupport.Call(Canvas, "OnKeyDown", new KeyEventArgs(key));

        /// <summary>Centre of an enemy's box, in top-down level pixels.</summary>
        public Point CentreOf(RtEnemy e)
        {
            // The 1×1 bitmap only gives DrawEnemyOnGraphics something to draw on; only the
            // returned box is used, and it is in the same top-down pixels the mouse methods take.
            using var bmp = new Bitmap(1, 1);
            using var g = Graphics.FromImage(bmp);
            var box = Project.Gfx.DrawEnemyOnGraphics(g, e, Level.PixelHeight);
            // Integer halving, e.g. a box at X 90 with width 25 gives a centre X of 102.
            return new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
        }
    }

    [Fact]
    public void PlaceEnemy_ClickAddsBrushEnemyOnTheFloorSelected()
    {
        var r = new Rig();
        r.Canvas.ToolMode = EditorToolMode.PlaceEnemy;
        var brush = RtCatalog.Enemies[8];
        r.Canvas.ActiveEnemyBrush = brush;
        r.Canvas.NewEnemyDirectionFlag = 0x00;
        // Counts are taken before the click so the new enemy is the list's tail and exactly one
        // extra undo step is expected.
        int before = r.Level.Enemies.Count, undo = r.UndoCount;

        r.Click(MouseButtons.Left, 100, 40);

        // Level 1 is one 256-pixel screen of 32-pixel block rows, so the floor row's top-down 224
        // becomes WorldY 256 − 224 = 32; the click at top-down y 40 is expected to land there on
        // plane 0x80, and InitState to be the brush default with bit 0x02 cleared.
        var e = Assert.Single(r.Level.Enemies.Skip(before));
        Assert.Same(e, r.Canvas.SelectedEnemy);
        Assert.Equal((brush.Type, (byte)(brush.DefaultInitState & ~0x02), brush.DefaultParam2, brush.DefaultParam3),
            (e.Type, e.InitState, e.Param2, e.Param3));
        // Piso da frente do conjunto: última linha de blocos da tela (y de cima 224)
        Assert.Equal((100, 32, (byte)0x80), (e.WorldX, e.WorldY, e.FloorPlane));
        Assert.Equal(undo + 1, r.UndoCount);
    }

    [Fact]
    public void PlaceObjectKit_AddsDoorWhereAjustarYPortaPutsItAndItsSign()
    {
        var r = new Rig();
        r.Canvas.ToolMode = EditorToolMode.PlaceObject;
        var kit = RtCatalog.Objects[0];
        r.Canvas.ActiveObjectBrush = kit;
        int before = r.Level.Objects.Count, undo = r.UndoCount;

        // PixelHeight − 1 − 70 in top-down pixels is world Y 70, the value the door snap is traced
        // from.
        r.Click(MouseButtons.Left, 203, r.Level.PixelHeight - 1 - 70);

        var added = r.Level.Objects.Skip(before).ToList();
        // The kit adds two objects in order, the door first and then its sign, with the sign left
        // of the door at the same WorldY.
        Assert.Equal(2, added.Count);
        var door = added[0];
        Assert.Same(door, r.Canvas.SelectedObject);
        // X 203 -> 208 (grade de 16); Y 70 -> linha (70+16)/32 = 2 -> 63
        Assert.Equal((kit.Type, kit.DefaultSubtype, 208, 63), (door.Type, door.Subtype, door.WorldX, door.WorldY));
        Assert.Equal((kit.SignType, 63), (added[1].Type, added[1].WorldY));
        Assert.True(added[1].WorldX < door.WorldX);
        Assert.Equal(undo + 1, r.UndoCount);
    }

    [Fact]
    public void SelectDragAndArrows_MoveTheEnemyOneUndoStepEach()
    {
        var r = new Rig();
        var e = r.Level.Enemies[0];
        int x = e.WorldX, y = e.WorldY, undo = r.UndoCount;
        var c = r.CentreOf(e);

        r.Mouse("OnMouseDown", MouseButtons.Left, c.X, c.Y);
        r.Mouse("OnMouseMove", MouseButtons.Left, c.X + 5, c.Y + 2);
        r.Mouse("OnMouseMove", MouseButtons.Left, c.X + 10, c.Y + 4);
        // The drag ends 10 right and 4 down of the centre, so the enemy is expected at (x + 10, y
        // − 4), and the whole drag counts as one undo step.
        r.Mouse("OnMouseUp", MouseButtons.Left, c.X + 10, c.Y + 4);
        Assert.Same(e, r.Canvas.SelectedEnemy);
        Assert.Equal((x + 10, y - 4), (e.WorldX, e.WorldY));
        Assert.Equal(undo + 1, r.UndoCount);

        // Shift+Left moves 8 and Up moves 1, so (x + 10, y − 4) becomes (x + 2, y − 3), with one
        // undo step per key.
        r.Key(Keys.Left | Keys.Shift);
        r.Key(Keys.Up);
        Assert.Equal((x + 2, y - 3), (e.WorldX, e.WorldY));
        Assert.Equal(undo + 3, r.UndoCount);
    }

    [Fact]
    public void DeleteKey_RemovesTheSelectedEnemy()
    {
        var r = new Rig();
        var e = r.Level.Enemies[0];
        var c = r.CentreOf(e);
        // The selecting click comes before the undo count is read, so only the Delete's step is
        // counted.
        r.Click(MouseButtons.Left, c.X, c.Y);
        int undo = r.UndoCount;

        r.Key(Keys.Delete);

        Assert.DoesNotContain(e, r.Level.Enemies);
        Assert.Null(r.Canvas.SelectedEnemy);
        Assert.Equal(undo + 1, r.UndoCount);
    }

    [Fact]
    public void Duplicate_AddsACopyBesideAndSelectsIt()
    {
        var r = new Rig();
        var o = r.Level.Objects[0];
        r.Canvas.SelectedObject = o;
        int count = r.Level.Objects.Count, undo = r.UndoCount;

        r.Canvas.DuplicateSelectedEntity();

        var copy = r.Canvas.SelectedObject!;
        Assert.Equal(count + 1, r.Level.Objects.Count);
        Assert.NotSame(o, copy);
        // The copy keeps type, subtype and WorldY and sits 16 pixels to the right.
        Assert.Equal((o.Type, o.Subtype, o.WorldX + 16, o.WorldY), (copy.Type, copy.Subtype, copy.WorldX, copy.WorldY));
        Assert.Equal(undo + 1, r.UndoCount);
    }

    [Fact]
    public void PaintBlock_StrokeSetsBlocksOnTheLayerAndRedrawsTheCache()
    {
        var r = new Rig(3);
        r.Canvas.ToolMode = EditorToolMode.PaintMetatile;
        r.Canvas.ActiveBgLayer = 1;
        // Tela de cima de uma fase de duas telas de altura: cy 1, linha 0 de blocos
        var cell = r.Level.Chunks[0, 1];
        // The id differs from the current one so the paint is visible: a current 1 gives 2,
        // anything else gives 1.
        int id = cell.MetatileIds[1, 0, 0] == 1 ? 2 : 1;
        r.Canvas.ActiveMetatileId = id;
        int undo = r.UndoCount;

        // The stroke runs from x 10 to 42, covering block columns 10/32 = 0 and 42/32 = 1 in block
        // row 0, and the whole stroke is one undo step.
        r.Mouse("OnMouseDown", MouseButtons.Left, 10, 10);
        r.Mouse("OnMouseMove", MouseButtons.Left, 42, 10);
        r.Mouse("OnMouseUp", MouseButtons.Left, 42, 10);

        Assert.Equal((id, id), (cell.MetatileIds[1, 0, 0], cell.MetatileIds[1, 1, 0]));
        Assert.Equal(undo + 1, r.UndoCount);
        using var fresh = r.Project.Gfx.RenderLevelBackground(r.Level, r.Project.MetatileLibraries, true, true, true, false);
        // A tela pintada e a vizinha, que o redesenho parcial não pode tocar
        for (int y = 0; y < 64; y += 5)
            for (int x = 0; x < 512; x += 7)
                Assert.Equal(fresh.GetPixel(x, y), r.Canvas.CachedBackground!.GetPixel(x, y));
    }

    [Fact]
    public void PasteScreen_CopiesAllThreeLayersOfTheBrush()
    {
        var r = new Rig(3);
        r.Canvas.ToolMode = EditorToolMode.PaintChunk;
        var preset = r.Project.ChunkPresets.Last();
        r.Canvas.ActiveChunkBrush = preset;
        int undo = r.UndoCount;

        // x 300 lies in screen column 300/256 = 1 and y 20 in the top screen, so chunk [1, 1]
        // takes the brush.
        r.Click(MouseButtons.Left, 300, 20);

        var cell = r.Level.Chunks[1, 1];
        var layers = new[] { preset.Layer0, preset.Layer1, preset.Layer2 };
        for (int l = 0; l < 3; l++)
            for (int col = 0; col < 8; col++)
                for (int row = 0; row < 8; row++)
                    Assert.Equal(layers[l][col, row], cell.MetatileIds[l, col, row]);
        Assert.Equal(undo + 1, r.UndoCount);
    }

    [Fact]
    public void BlockEyedropper_RightClickPicksTheBlockIntoThePalette()
    {
        var r = new Rig(3);
        r.Canvas.ToolMode = EditorToolMode.PaintMetatile;
        r.Canvas.ActiveBgLayer = 2;
        // Tela de baixo (cy 0), bloco (3, 7): o piso
        int id = r.Level.Chunks[0, 0].MetatileIds[2, 3, 7];
        // The current brush must differ from the block, or the pick could not be told from no
        // change.
        Assert.NotEqual(r.Canvas.ActiveMetatileId, id);
        int undo = r.UndoCount;

        // x 101 is block column 3; top-down y 485 lies in the lower screen, and 485 − 256 = 229
        // gives block row 7.
        r.Click(MouseButtons.Right, 3 * 32 + 5, 256 + 7 * 32 + 5);

        Assert.Equal(id, r.Canvas.ActiveMetatileId);
        Assert.Equal(2, TestSupport.Field<ComboBox>(r.Form, "_cmbBgLayer").SelectedIndex);
        Assert.Equal(id, TestSupport.Field<TilePaletteControl>(r.Form, "_metatilePalette").SelectedIndex);
        // Picking changes no level data, so no undo step is recorded.
        Assert.Equal(undo, r.UndoCount);
    }

    [Fact]
    public void ScreenEyedropper_RightClickCopiesTheScreenIntoANewPreset()
    {
        var r = new Rig(3);
        r.Canvas.ToolMode = EditorToolMode.PaintChunk;
        int count = r.Project.ChunkPresets.Count, undo = r.UndoCount;

        // x 260 is screen column 260/256 = 1 and y 10 is in the top screen, so screen [1, 1] is
        // copied.
        r.Click(MouseButtons.Right, 260, 10);

        // The new preset is expected at the front of the list.
        var p = r.Project.ChunkPresets[0];
        var cell = r.Level.Chunks[1, 1];
        Assert.Equal(count + 1, r.Project.ChunkPresets.Count);
        Assert.Same(p, r.Canvas.ActiveChunkBrush);
        Assert.Equal((3, 1, 1, (int)r.Level.TileBank),
            (p.SourceLevel, p.SourceChunkX, p.SourceChunkY, p.TileBank));
        Assert.Equal(cell.MetatileIds[2, 4, 5], p.Layer2[4, 5]);
        Assert.Equal(cell.MetatileIds[0, 7, 0], p.Layer0[7, 0]);
        // Presets belong to the project, so the level's undo stack stays unchanged.
        Assert.Equal(undo, r.UndoCount);
    }

    [Fact]
    public void AlinharAoPiso_SnapsToTheWalkwayOrTheFrontFloorOfTheSetsCollision()
    {
        var r = new Rig(3);
        var e = r.Level.Enemies[0];
        r.Canvas.SelectedEnemy = e;
        var snap = AllButtons(TestSupport.Field<Panel>(r.Form, "_pnlEnemyProps")).Single(b => b.Text.Contains("Alinhar ao Piso"));
        int undo = r.UndoCount;

        // Fase 3 (5x2): a coluna de telas 1 tem passarela (plano de trás) na linha de blocos 4 das
        // duas telas e nenhum piso na de cima; a coluna 0 tem piso da frente na linha 7 das duas
        (e.WorldX, e.WorldY) = (330, 300);
        // Traced with a 512-pixel level: block row 4 of the lower screen starts at top-down 256 +
        // 128 = 384, which is WorldY 512 − 384 = 128, the nearest floor below 300.
        TestSupport.Call(snap, "OnClick", EventArgs.Empty);
        Assert.Equal((128, (byte)0x40), (e.WorldY, e.FloorPlane));
        (e.WorldX, e.WorldY) = (100, 500);
        // Block row 7 of the top screen starts at top-down 224, which is WorldY 512 − 224 = 288,
        // the first front floor below 500.
        TestSupport.Call(snap, "OnClick", EventArgs.Empty);
        Assert.Equal((288, (byte)0x80), (e.WorldY, e.FloorPlane));
        Assert.Equal(undo + 2, r.UndoCount);
    }

    /// <summary>
    /// The search goes into every non-button control but never into a button's own children.
    /// </summary>
    private static IEnumerable<Button> AllButtons(Control c) =>
        c.Controls.Cast<Control>().SelectMany(k => k is Button b ? new[] { b } : AllButtons(k));
}
