/*
 * MainForm is loaded with a set, and its canvas and minimap are driven by calling their protected
 * key and mouse handlers through reflection. The results are read from private fields: the
 * minimap's viewport rectangle, the canvas flags, pixels of the cached background and the status
 * bar text. The menus are found by their visible text and clicked, and the quick guide dialog is
 * answered through TestSupport.WithDialogs.
 */
using RTEditor.Core;
using RTEditor.UI;
using Xunit;

namespace RTEditor.Tests;

/// <summary>Navigation (job 7), overlays and layers (job 8) and the quick guide (job 25).</summary>
public class ViewTests
{
    /// <summary>
    /// The top menu must match exactly, including the &amp; mnemonic, while the item needs only to
    /// start with the given text.
    /// </summary>
    private static ToolStripMenuItem Menu(MainForm form, string menu, string item) =>
        form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().First(m => m.Text == menu)
            .DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(item));

    /// <summary>
    /// The handler is called by name with a single click and a wheel delta of 0.
    /// </summary>
    private static void Mouse(Control c, string handler, MouseButtons button, int x, int y) =>
        TestSupport.Call(c, handler, new MouseEventArgs(button, 1, x, y, 0));

    [Fact]
    public void ZoomPanMinimapAndCursorPosition()
    {
        using var form = TestSupport.NewLoadedForm();
        var canvas = TestSupport.Field<LevelCanvasControl>(form, "_canvas");
        var minimap = TestSupport.Field<LevelMinimapControl>(form, "_minimap");
        RectangleF View() => TestSupport.Field<RectangleF>(minimap, "_viewportWorldRect");
        // Setting index 1 makes Zoom 1 and doubles the visible world width, so the view starts at
        // zoom 2.
        float wideAt2 = View().Width;

        TestSupport.Field<ComboBox>(form, "_cmbZoom").SelectedIndex = 1;
        Assert.Equal(1f, canvas.Zoom);
        Assert.Equal(wideAt2 * 2, View().Width);

        // Space + drag pans the view; the minimap's rectangle follows.
        TestSupport.Call(canvas, "OnKeyDown", new KeyEventArgs(Keys.Space));
        // At zoom 1, dragging 100 pixels to the left moves the view 100 world pixels to the right,
        // so X becomes 100.
        Mouse(canvas, "OnMouseDown", MouseButtons.Left, 300, 100);
        Mouse(canvas, "OnMouseMove", MouseButtons.Left, 200, 100);
        Mouse(canvas, "OnMouseUp", MouseButtons.Left, 200, 100);
        TestSupport.Call(canvas, "OnKeyUp", new KeyEventArgs(Keys.Space));
        Assert.Equal(100, View().X);

        // The middle button pans too.
        Mouse(canvas, "OnMouseDown", MouseButtons.Middle, 300, 100);
        Mouse(canvas, "OnMouseMove", MouseButtons.Middle, 250, 100);
        Mouse(canvas, "OnMouseUp", MouseButtons.Middle, 250, 100);
        Assert.Equal(150, View().X);

        // A click on the minimap centres the view on that point of the level.
        Mouse(minimap, "OnMouseDown", MouseButtons.Left, minimap.Width - 1, 34);
        Mouse(minimap, "OnMouseUp", MouseButtons.Left, minimap.Width - 1, 34);
        var level = TestSupport.Field<RtLevel>(form, "_currentLevel");
        Assert.Equal(level.PixelWidth, View().Right, 0);

        // The status bar shows the pointer in world coordinates, Y counted up from the bottom.
        Mouse(canvas, "OnMouseMove", MouseButtons.None, 10, 200);
        // The status shows X, its low byte in hex, the screen as x>>8 and the block as
        // (x&0xFF)>>5. X = 160 gives 0xA0, screen 0, block 5.
        var x = (int)View().X + 10;
        Assert.Equal($"X: {x} (0x{x & 0xFF:X2})  Y: 55 (0x37)  |  Tela ({x >> 8}, 0)  |  Bloco ({(x & 0xFF) >> 5}, 6)",
            TestSupport.Field<ToolStripStatusLabel>(form, "_stsCursor").Text);
    }

    [Fact]
    public void OverlaysAndLayersRedrawTheLevel()
    {
        using var form = TestSupport.NewLoadedForm();
        var canvas = TestSupport.Field<LevelCanvasControl>(form, "_canvas");
        // Pixels are read from the cached background bitmap, the image the flags below redraw.
        int Pixel(int x, int y) => canvas.CachedBackground!.GetPixel(x, y).ToArgb();
        // A point of the floor (layer 2, front collision) over the wall (layer 0).
        int floor = Pixel(100, 240);

        // The collision overlay changes the floor pixel's colour.
        TestSupport.Field<CheckBox>(form, "_chkCollision").Checked = true;
        Assert.True(canvas.ShowCollisionOverlay);
        Assert.NotEqual(floor, Pixel(100, 240));
        TestSupport.Field<CheckBox>(form, "_chkCollision").Checked = false;

        Menu(form, "E&xibir", "Mostrar Camada 2").PerformClick();
        Assert.False(canvas.ShowLayer2);
        Assert.NotEqual(floor, Pixel(100, 240));
        // With all three layers hidden, only the decoder's back colour remains.
        Menu(form, "E&xibir", "Mostrar Camada 0").PerformClick();
        Menu(form, "E&xibir", "Mostrar Camada 1").PerformClick();
        Assert.Equal(form.Gfx().GetBackColorArgb(), Pixel(100, 240));
        // "Mostrar Todas" sets all three flags again and restores the exact original pixel.
        Menu(form, "E&xibir", "Mostrar Todas").PerformClick();
        Assert.True(canvas.ShowLayer0 && canvas.ShowLayer1 && canvas.ShowLayer2);
        Assert.Equal(floor, Pixel(100, 240));

        // Each checkbox sets its canvas flag, checked here together as one tuple.
        TestSupport.Field<CheckBox>(form, "_chkEnemies").Checked = false;
        TestSupport.Field<CheckBox>(form, "_chkObjects").Checked = false;
        TestSupport.Field<CheckBox>(form, "_chkGrid32").Checked = true;
        TestSupport.Field<CheckBox>(form, "_chkGrid256").Checked = false;
        Assert.Equal((false, false, true, false), (canvas.ShowEnemies, canvas.ShowObjects, canvas.ShowGrid32, canvas.ShowGrid256));
    }

    [Fact]
    public void QuickGuideShowsTheShortcuts()
    {
        using var form = TestSupport.NewLoadedForm();
        // The shortcuts item must open exactly one dialog, closed with OK.
        var titles = TestSupport.WithDialogs(() => Menu(form, "A&juda", "Atalhos").PerformClick(), d => TestSupport.Click(d, "OK"));
        Assert.Equal(new[] { "RTEditor — Guia Rápido" }, titles);
    }
}

internal static class FormExtensions
{
    /// <summary>
    /// This reads the GraphicsDecoder of the form's private _project field.
    /// </summary>
    public static GraphicsDecoder Gfx(this MainForm form) => TestSupport.Field<RtProject>(form, "_project").Gfx;
}
