/*
 * Edits a copy of a metatile as a 4x4 grid of 8x8 tiles, painting with a brush made of a raw tile
 * code and an attribute byte. The brush lives in _selectedRawCode and _selectedAttr. It is
 * mirrored by two NumericUpDown boxes and by a TilePaletteControl that shows all 256 raw codes
 * drawn with the current attribute, and each of them writes changes back through its event
 * handler. Left clicks and drags on the canvas write the brush into the working copy, and right
 * clicks read a cell back into the brush. After an OK close the caller reads ResultMetatile and
 * CreateAsNewCopy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RTEditor.Core;

namespace RTEditor.UI;

public sealed class MetatileEditorDialog : Form
{
    private readonly GraphicsDecoder _gfx;
    private readonly int _tileBank;
    /// <summary>
    /// Result of sourceMeta.Clone(). All painting goes to this object, and ResultMetatile returns
    /// it as-is, whichever button closed the dialog.
    /// </summary>
    private readonly RtMetatile _workingMeta;
    private readonly TilePaletteControl _tilePicker;
    private readonly Panel _metaCanvas;
    private readonly NumericUpDown _nudAttr;
    private readonly NumericUpDown _nudRawCode;
    private readonly Label _lblTileInfo;

    /// <summary>
    /// Current brush. Every control that changes the brush assigns these fields directly, so they
    /// stay right even when a NumericUpDown already holds the value and raises no ValueChanged.
    /// </summary>
    private byte _selectedRawCode;
    private byte _selectedAttr;

    public RtMetatile ResultMetatile => _workingMeta;
    /// <summary>
    /// Set by the two OK buttons: true for the save-as-new button, false for the update button. It
    /// stays false on cancel.
    /// </summary>
    public bool CreateAsNewCopy { get; private set; }

    public MetatileEditorDialog(GraphicsDecoder gfx, RtMetatile sourceMeta, int tileBank)
    {
        _gfx = gfx;
        _tileBank = tileBank;
        _workingMeta = sourceMeta.Clone();

        // The brush starts as the top-left cell of the metatile.
        var current = _workingMeta.GetTile(0, 0);
        _selectedRawCode = current.TileCode;
        _selectedAttr = current.Attr;

        Text = $"Editor de Metatile 32x32 — Camada {_workingMeta.Layer} (ID #{_workingMeta.Id:D3})";
        ClientSize = new Size(940, 620);
        MinimumSize = new Size(800, 560);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(28, 31, 38);
        ForeColor = Color.FromArgb(230, 234, 242);
        Font = new System.Drawing.Font("Segoe UI", 9f);

        var leftPanel = new Panel { Dock = DockStyle.Right, Width = 336, Padding = new Padding(12), BackColor = Color.FromArgb(32, 36, 44) };

        var lblTitle = new Label
        {
            Dock = DockStyle.Top, Height = 44,
            Text = "Clique Esq na grade 4x4: pintar tile 8x8.\nClique Dir na grade 4x4: conta-gotas (tile + atributo).",
            ForeColor = Color.FromArgb(185, 200, 220)
        };

        var canvasHost = new Panel { Dock = DockStyle.Top, Height = 236, BackColor = Color.FromArgb(32, 36, 44) };
        _metaCanvas = new DoubleBufferedPanel
        {
            Size = new Size(224, 224),
            Location = new Point(44, 6),
            BackColor = Color.FromArgb(20, 22, 28),
            Cursor = Cursors.Cross
        };
        _metaCanvas.Paint += MetaCanvas_Paint;
        _metaCanvas.MouseDown += MetaCanvas_MouseDown;
        _metaCanvas.MouseMove += MetaCanvas_MouseMove;
        // Keeps the 224-pixel canvas horizontally centred in its host without letting it move past
        // the left edge.
        canvasHost.Resize += (_, _) => _metaCanvas.Left = Math.Max(0, (canvasHost.ClientSize.Width - _metaCanvas.Width) / 2);
        canvasHost.Controls.Add(_metaCanvas);

        var btnStack = new Panel { Dock = DockStyle.Bottom, Height = 126 };
        btnStack.Padding = new Padding(0, 6, 0, 0);

        var btnCreateCopy = CreateStyledButton("Salvar como NOVO Metatile", Color.FromArgb(40, 125, 75), 36);
        btnCreateCopy.Click += (_, _) => { CreateAsNewCopy = true; DialogResult = DialogResult.OK; Close(); };

        var btnUpdateBase = CreateStyledButton("Atualizar Metatile Existente", Color.FromArgb(55, 95, 160), 34);
        btnUpdateBase.Click += (_, _) => { CreateAsNewCopy = false; DialogResult = DialogResult.OK; Close(); };

        var btnCancel = CreateStyledButton("Cancelar", Color.FromArgb(75, 80, 92), 32);
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        var sp1 = new Panel { Dock = DockStyle.Top, Height = 6 };
        var sp2 = new Panel { Dock = DockStyle.Top, Height = 6 };
        // Top-docked controls stack in reverse order of adding. Adding Cancel first puts it lowest
        // and the save-as-new button at the top, with the spacers between them.
        btnStack.Controls.Add(btnCancel);
        btnStack.Controls.Add(sp2);
        btnStack.Controls.Add(btnUpdateBase);
        btnStack.Controls.Add(sp1);
        btnStack.Controls.Add(btnCreateCopy);

        _lblTileInfo = new Label
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(6, 5, 6, 5),
            Font = new System.Drawing.Font("Segoe UI", 8.2f, FontStyle.Regular),
            BackColor = Color.FromArgb(22, 25, 32),
            ForeColor = Color.FromArgb(150, 220, 255),
            AutoEllipsis = false
        };

        // The Fill label is added first so it takes whatever space the bottom button stack and the
        // top canvas and title leave.
        leftPanel.Controls.Add(_lblTileInfo);
        leftPanel.Controls.Add(btnStack);
        leftPanel.Controls.Add(canvasHost);
        leftPanel.Controls.Add(lblTitle);

        var splitter = new Splitter { Dock = DockStyle.Right, Width = 4, BackColor = Color.FromArgb(45, 50, 62) };

        var rightPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8), BackColor = Color.FromArgb(28, 31, 38) };
        var tileTools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };

        tileTools.Controls.Add(new Label { Text = "Atributo / Paleta (0..255):", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
        _nudAttr = new NumericUpDown { Minimum = 0, Maximum = 255, Value = _selectedAttr, Width = 68, BackColor = Color.FromArgb(42, 46, 56), ForeColor = Color.White };
        // An attribute change rebuilds all 256 picker images, because both the resolved graphics
        // code and the colours depend on the attribute.
        _nudAttr.ValueChanged += (_, _) => { _selectedAttr = (byte)_nudAttr.Value; RebuildTileSheet(); };
        tileTools.Controls.Add(_nudAttr);

        tileTools.Controls.Add(new Label { Text = "  Tile (0..255):", AutoSize = true, Margin = new Padding(8, 7, 6, 0) });
        _nudRawCode = new NumericUpDown { Minimum = 0, Maximum = 255, Value = _selectedRawCode, Width = 68, BackColor = Color.FromArgb(42, 46, 56), ForeColor = Color.White };
        _nudRawCode.ValueChanged += (_, _) =>
        {
            _selectedRawCode = (byte)_nudRawCode.Value;
            // The null check covers this handler running before _tilePicker is assigned further
            // down. Setting SelectedIndex does not echo back, since the picker raises
            // SelectedIndexChanged only from mouse clicks.
            if (_tilePicker != null) _tilePicker.SelectedIndex = _selectedRawCode;
            UpdateInfoLabel();
        };
        tileTools.Controls.Add(_nudRawCode);

        _tilePicker = new TilePaletteControl
        {
            Dock = DockStyle.Fill,
            CellSize = 36,
            ImageSize = 24,
            ShowLabels = true
        };
        // The range check keeps the byte cast from wrapping. Setting _nudRawCode.Value raises its
        // ValueChanged, which assigns the same SelectedIndex again. The setter ignores equal
        // values, so the two handlers don't loop.
        _tilePicker.SelectedIndexChanged += (_, idx) =>
        {
            if (idx >= 0 && idx < 256)
            {
                _selectedRawCode = (byte)idx;
                _nudRawCode.Value = idx;
                UpdateInfoLabel();
            }
        };
        rightPanel.Controls.Add(_tilePicker);
        rightPanel.Controls.Add(tileTools);

        Controls.Add(rightPanel);
        Controls.Add(splitter);
        Controls.Add(leftPanel);

        // Fills the picker first, then applies the starting brush as the selection and label text.
        RebuildTileSheet();
        _tilePicker.SelectedIndex = _selectedRawCode;
        UpdateInfoLabel();
    }

    private static Button CreateStyledButton(string text, Color bg, int height) => new Button
    {
        Text = text,
        Dock = DockStyle.Top,
        Height = height,
        BackColor = bg,
        ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat,
        Cursor = Cursors.Hand,
        FlatAppearance = { BorderColor = Color.FromArgb(90, 105, 130) }
    };

    /// <summary>
    /// Builds one 8x8 preview for each raw code 0..255 with the current attribute and hands the
    /// list to the picker, which disposes the previous bitmaps.
    /// </summary>
    private void RebuildTileSheet()
    {
        var items = new List<PaletteGridItem>(256);
        // Layers 0 and 1 draw from Tiles0Pens with 4096 tiles, and other layers from Tiles1Pens
        // with 2048. Each tile takes 64 pen bytes, one per pixel.
        byte[] pool = _workingMeta.Layer < 2 ? _gfx.Tiles0Pens : _gfx.Tiles1Pens;
        int tileCount = _workingMeta.Layer < 2 ? 4096 : 2048;

        for (int rawCode = 0; rawCode < 256; rawCode++)
        {
            var pixels = new int[64];
            // Starts every pixel at a fixed background colour. That colour remains for codes
            // outside the pool and for pixels whose pen is 7.
            pixels.AsSpan().Fill(unchecked((int)0xFF1E222A));

            int code = _gfx.ResolveTileCode(_workingMeta.Layer, _tileBank, (byte)rawCode, _selectedAttr);
            // The unsigned compare rejects negative codes as well as codes at or past tileCount,
            // so such entries stay plain background.
            if ((uint)code < (uint)tileCount)
            {
                int tileBase = code * 64;
                int try4 = _selectedAttr * 8;
                for (int px = 0; px < 64; px++)
                {
                    byte pen = pool[tileBase + px];
                    if (pen == 7) continue;
                    // The lookup index is attribute times 8 plus pen. For example, attribute 3 and
                    // pen 2 read TileColorLut[26], and that value then selects an entry of
                    // MasterPalette512.
                    var rgb = _gfx.MasterPalette512[_gfx.TileColorLut[(try4 + pen) & 2047]];
                    pixels[px] = rgb;
                }
            }

            var bmp = GraphicsDecoder.CreateBitmapFromArgb(pixels, 8, 8);
            string tipText = $"Tile 0x{rawCode:X2}, Attr 0x{_selectedAttr:X2} (GFX 0x{code:X3})";
            // Only layer 2 adds a collision description to the tooltip, and only when the hint
            // text is non-empty.
            if (_workingMeta.Layer == 2)
            {
                var (kind, hint) = _gfx.DescribeLayer2TileCollision((byte)rawCode, _selectedAttr);
                if (!string.IsNullOrEmpty(hint))
                    tipText += $"\n[{kind}] {hint}";
            }

            items.Add(new PaletteGridItem
            {
                Index = rawCode,
                Image = bmp,
                Label = $"{rawCode:X2}",
                Tooltip = tipText
            });
        }

        // Reapplies the brush code as the selection after the items are swapped, and refreshes the
        // label for the new attribute.
        _tilePicker.SetItems(items, true);
        _tilePicker.SelectedIndex = _selectedRawCode;
        UpdateInfoLabel();
    }

    /// <summary>
    /// Rebuilds the text under the canvas from the brush. On layer 2 it also describes the
    /// collision of the whole working metatile, which is why each paint stroke calls it again.
    /// </summary>
    private void UpdateInfoLabel()
    {
        int code = _gfx.ResolveTileCode(_workingMeta.Layer, _tileBank, _selectedRawCode, _selectedAttr);
        string info = $"Pincel: Tile 0x{_selectedRawCode:X2} | Attr 0x{_selectedAttr:X2} (GFX 0x{code:X3})";
        if (_workingMeta.Layer == 2)
        {
            var (selKind, selHint) = _gfx.DescribeLayer2TileCollision(_selectedRawCode, _selectedAttr);
            var (metaKind, metaEffect) = _gfx.DescribeLayer2MetatileCollision(_workingMeta);
            info += $"\n\nTile selecionado [{selKind}]:\n{selHint}\n\nBloco inteiro [{metaKind}]:\nEssa colisão faz: {metaEffect}";
        }
        _lblTileInfo.Text = info;
    }

    private void MetaCanvas_Paint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

        // The thumbnail is regenerated from the working copy on every paint and disposed
        // afterwards. Nearest-neighbour scaling to 224 pixels keeps the pixels sharp.
        using var thumb = _gfx.RenderMetatileThumbnail(_workingMeta, _tileBank, true);
        g.DrawImage(thumb, new Rectangle(0, 0, 224, 224));

        using var gridPen = new Pen(Color.FromArgb(110, 255, 255, 255), 1f);
        // Three lines each way split the canvas into 4x4 cells of 56 pixels, the same cell size
        // HandleCanvasClick divides by.
        for (int i = 1; i < 4; i++)
        {
            int p = i * 56;
            g.DrawLine(gridPen, p, 0, p, 224);
            g.DrawLine(gridPen, 0, p, 224, p);
        }
    }

    private void MetaCanvas_MouseDown(object? sender, MouseEventArgs e) => HandleCanvasClick(e);
    private void MetaCanvas_MouseMove(object? sender, MouseEventArgs e)
    {
        // Repeating the click while a button is held lets a drag paint, or pick, cell after cell.
        if (e.Button != MouseButtons.None) HandleCanvasClick(e);
    }

    private void HandleCanvasClick(MouseEventArgs e)
    {
        // Mouse position divided by 56 gives the cell column and row. Floor division keeps the
        // negative coordinates that drag capture can deliver when the pointer leaves the canvas
        // negative, so the unsigned compare rejects them.
        int mx = (int)Math.Floor(e.X / 56.0);
        int my = (int)Math.Floor(e.Y / 56.0);
        if ((uint)mx >= 4 || (uint)my >= 4) return;

        // The left button writes the brush into the cell. For example, a point at (120, 60) lands
        // on column 2, row 1.
        if (e.Button == MouseButtons.Left)
        {
            _workingMeta.SetTile(mx, my, _selectedRawCode, _selectedAttr);
            _metaCanvas.Invalidate();
            UpdateInfoLabel();
        }
        else if (e.Button == MouseButtons.Right)
        {
            // The right button copies the cell into the brush. The fields are set before the boxes
            // so the state is right even if a value is unchanged. A change in _nudAttr then
            // rebuilds the sheet, and a change in _nudRawCode moves the picker selection.
            var (tCode, tAttr) = _workingMeta.GetTile(mx, my);
            _selectedAttr = tAttr;
            _selectedRawCode = tCode;
            _nudAttr.Value = tAttr;
            _nudRawCode.Value = tCode;
        }
    }

    /// <summary>
    /// Panel with double buffering turned on, which cuts flicker while the canvas repaints during
    /// drags.
    /// </summary>
    private sealed class DoubleBufferedPanel : Panel
    {
        public DoubleBufferedPanel() { DoubleBuffered = true; }
    }
}
