/*
 * Lays out a list of image items as a vertically scrolling grid of equal cells, draws them with
 * selection and hover highlights, and reports clicks and double-clicks by list position. The
 * column count follows the current width. Layout, painting, hit testing and scrolling all repeat
 * the same cell arithmetic, so GetColumns, GetCellHeight and the 4-pixel margins must stay in step
 * across them. Item bitmaps belong to the control: SetItems disposes the old ones by default, and
 * Dispose frees the current ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace RTEditor.UI;

/// <summary>
/// Grid entry. The control's events report an item's position in the list rather than its Index, so
/// the two agree only when each Index equals its position.
/// </summary>
public sealed class PaletteGridItem
{
    public required int Index { get; init; }
    public required Bitmap Image { get; set; }
    public string Label { get; init; } = string.Empty;
    public string Tooltip { get; init; } = string.Empty;
}

/// <summary>
/// Reusable Windows GDI+ tile grid / modern icon palette with integrated scrolling,
/// selection tracking, and tooltips. Does not depend on specific serializable classes.
/// </summary>
public sealed class TilePaletteControl : Panel
{
    public event EventHandler<int>? SelectedIndexChanged;
    public event EventHandler<int>? ItemDoubleClicked;

    /// <summary>
    /// The same list object passed to SetItems, not a copy.
    /// </summary>
    private List<PaletteGridItem> _items = new();
    /// <summary>
    /// -1 means no selection, or no hovered item.
    /// </summary>
    private int _selectedIndex = -1;
    private int _hoverIndex = -1;
    private int _cellSize = 52;
    private int _imageSize = 36;
    private bool _showLabels = true;
    private readonly ToolTip _toolTip = new();

    /// <summary>
    /// Clamped to at least 24 pixels. The cell size changes the column count and row height, so the
    /// scroll extent is recomputed.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int CellSize { get => _cellSize; set { _cellSize = Math.Max(24, value); UpdateScrollLayout(); Invalidate(); } }
    /// <summary>
    /// Clamped to at least 16 pixels. It only changes drawing, so no layout update is needed.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int ImageSize { get => _imageSize; set { _imageSize = Math.Max(16, value); Invalidate(); } }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowLabels { get => _showLabels; set { _showLabels = value; UpdateScrollLayout(); Invalidate(); } }
    /// <summary>
    /// Acts only on a changed value. It scrolls the item into view but raises no
    /// SelectedIndexChanged, so code that sets it does not re-enter its own handlers.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SelectedIndex { get => _selectedIndex; set { if (_selectedIndex != value) { _selectedIndex = value; EnsureVisible(_selectedIndex); Invalidate(); } } }

    public TilePaletteControl()
    {
        DoubleBuffered = true;
        AutoScroll = true;
        BackColor = Color.FromArgb(24, 27, 34);
        ForeColor = Color.FromArgb(220, 225, 235);
    }

    /// <summary>
    /// Keeps the selection while it is still in range. Otherwise it falls back to 0, or to -1 for
    /// an empty list, and a missing selection also becomes 0 when there are items. No event is
    /// raised.
    /// </summary>
    public void SetItems(List<PaletteGridItem> items, bool disposeOldBitmaps = true)
    {
        if (disposeOldBitmaps)
        {
            foreach (var old in _items) old.Image.Dispose();
        }
        _items = items;
        _hoverIndex = -1;
        if (_selectedIndex >= _items.Count) _selectedIndex = _items.Count > 0 ? 0 : -1;
        else if (_selectedIndex < 0 && _items.Count > 0) _selectedIndex = 0;
        UpdateScrollLayout();
        Invalidate();
    }

    private int GetColumns()
    {
        // Counts how many cells plus 4-pixel gaps fit in the width minus 8 pixels, at least one.
        // For example, width 300 and cell 36 give 292 / 40 = 7 columns.
        int available = Math.Max(1, ClientSize.Width - 8);
        return Math.Max(1, available / (_cellSize + 4));
    }

    private int GetCellHeight()
    {
        return _cellSize + (_showLabels ? 14 : 0);
    }

    private void UpdateScrollLayout()
    {
        if (_items.Count == 0)
        {
            AutoScrollMinSize = Size.Empty;
            return;
        }
        int cols = GetColumns();
        // Rows use ceiling division. For example, 256 items in 7 columns need 37 rows; with labels
        // and cell 36 each row is 36 + 14 + 4 = 54 pixels, so the extent is 37 * 54 + 12 = 2010.
        // The width of 0 means no horizontal scrolling.
        int rows = (_items.Count + cols - 1) / cols;
        int totalH = rows * (GetCellHeight() + 4) + 12;
        AutoScrollMinSize = new Size(0, totalH);
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        UpdateScrollLayout();
        Invalidate();
    }

    private Rectangle GetItemRect(int idx)
    {
        int cols = GetColumns();
        int col = idx % cols;
        int row = idx / cols;
        int cellH = GetCellHeight();
        // AutoScrollPosition reads as zero or negative once scrolled, so adding it moves cells
        // into client coordinates.
        int x = 4 + col * (_cellSize + 4) + AutoScrollPosition.X;
        int y = 4 + row * (cellH + 4) + AutoScrollPosition.Y;
        return new Rectangle(x, y, _cellSize, cellH);
    }

    private int HitTest(Point pt)
    {
        if (_items.Count == 0) return -1;
        int cols = GetColumns();
        int cellH = GetCellHeight();

        // Undoes the offset GetItemRect applies. Each 4-pixel gap counts toward the cell to its
        // left or above it. Points before the first margin, in leftover width past the last
        // column, or below the last item return -1.
        int relX = pt.X - 4 - AutoScrollPosition.X;
        int relY = pt.Y - 4 - AutoScrollPosition.Y;

        if (relX < 0 || relY < 0) return -1;

        int col = relX / (_cellSize + 4);
        if (col >= cols) return -1;

        int row = relY / (cellH + 4);
        int idx = row * cols + col;
        if (idx < 0 || idx >= _items.Count) return -1;

        return idx;
    }

    public void EnsureVisible(int idx)
    {
        if (idx < 0 || idx >= _items.Count) return;
        int cols = GetColumns();
        int row = idx / cols;
        int rowH = GetCellHeight() + 4;
        int itemTop = row * rowH;
        // Adds 8 pixels below the row so it doesn't sit flush against the bottom edge.
        int itemBottom = itemTop + rowH + 8; 

        // AutoScrollPosition reads back negative but is assigned positive, hence the sign flip.
        int viewTop = -AutoScrollPosition.Y;
        if (itemTop < viewTop)
        {
            // Scrolling only changes the vertical position; X is reset to 0.
            AutoScrollPosition = new Point(0, itemTop);
        }
        else if (itemBottom > (viewTop + ClientSize.Height))
        {
            AutoScrollPosition = new Point(0, Math.Max(0, itemBottom - ClientSize.Height));
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Takes focus, then selects and reports the hit item. Clicking the already-selected item
        // still raises the event. This path bypasses the SelectedIndex setter, so it does not
        // scroll.
        Focus();
        int idx = HitTest(e.Location);
        if (idx >= 0)
        {
            _selectedIndex = idx;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, idx);
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        int idx = HitTest(e.Location);
        if (idx >= 0) ItemDoubleClicked?.Invoke(this, idx);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int idx = HitTest(e.Location);
        // Updates the tooltip and repaints only when the hovered item changes, not on every move.
        if (idx != _hoverIndex)
        {
            _hoverIndex = idx;
            if (idx >= 0 && !string.IsNullOrEmpty(_items[idx].Tooltip))
                _toolTip.SetToolTip(this, _items[idx].Tooltip);
            else
                _toolTip.SetToolTip(this, null);
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;

        using var bgBrush = new SolidBrush(Color.FromArgb(34, 38, 48));
        using var selBrush = new SolidBrush(Color.FromArgb(52, 90, 150));
        using var hoverBrush = new SolidBrush(Color.FromArgb(44, 52, 68));
        using var selPen = new Pen(Color.FromArgb(100, 185, 255), 2f);
        using var gridPen = new Pen(Color.FromArgb(55, 62, 76), 1f);
        using var textBrush = new SolidBrush(Color.FromArgb(210, 218, 230));
        using var smallFont = new Font("Segoe UI", 7.2f, FontStyle.Regular);
        using var sfLabel = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };

        for (int i = 0; i < _items.Count; i++)
        {
            Rectangle r = GetItemRect(i);
            // Skips cells entirely outside the visible area.
            if (r.Bottom < 0 || r.Top > ClientSize.Height) continue;

            bool isSel = (i == _selectedIndex);
            bool isHover = (i == _hoverIndex);

            g.FillRectangle(isSel ? selBrush : (isHover ? hoverBrush : bgBrush), r);

            var item = _items[i];
            // Centres the image horizontally 3 pixels below the cell top. The label goes in the
            // bottom 14 pixels, the extra height GetCellHeight adds.
            int imgX = r.X + (r.Width - _imageSize) / 2;
            int imgY = r.Y + 3;
            g.DrawImage(item.Image, new Rectangle(imgX, imgY, _imageSize, _imageSize));

            if (_showLabels && !string.IsNullOrEmpty(item.Label))
            {
                var txtR = new RectangleF(r.X + 1, r.Bottom - 14, r.Width - 2, 13);
                g.DrawString(item.Label, smallFont, textBrush, txtR, sfLabel);
            }

            // The selected cell gets a 2-pixel border inset by one pixel; the others get a 1-pixel
            // outline.
            if (isSel)
                g.DrawRectangle(selPen, r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2);
            else
                g.DrawRectangle(gridPen, r.X, r.Y, r.Width - 1, r.Height - 1);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _toolTip.Dispose();
            // Frees the bitmaps of the current items, since the control owns them.
            foreach (var item in _items) item.Image.Dispose();
            _items.Clear();
        }
        base.Dispose(disposing);
    }
}
