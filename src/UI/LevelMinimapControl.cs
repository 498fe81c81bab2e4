/*
 * Shrinks a level's full background into a small cached bitmap and paints it, letter-boxed, with
 * chunk dividers, object and enemy markers and the current viewport rectangle on top.
 * SetLevelAndBackground must be called first; until both a level and a background are given, only
 * a placeholder text is painted. Clicking or dragging with the left button turns the pointer
 * position into level pixel coordinates, top-down, and raises NavigateRequested. The caller keeps
 * the yellow rectangle current through UpdateViewport.
 */
using System.Drawing.Drawing2D;
using RTEditor.Core;

namespace RTEditor.UI;

/// <summary>
/// Minimapa da fase (vista de cima) com navegação: exibe o fundo encolhido, a grade de chunks,
/// os objetos/inimigos e o retângulo de viewport atual, e reporta o ponto clicado em coordenadas
/// de pixel da fase.
/// </summary>
public sealed class LevelMinimapControl : Control
{
    /// <summary>
    /// Owned by this control and disposed on every reload and in Dispose; fullBg itself is only
    /// read, never disposed here.
    /// </summary>
    private Bitmap? _miniBg;
    private RtLevel? _level;
    /// <summary>
    /// Top-down level pixels, in the same frame as the points sent by NavigateRequested; an empty
    /// rectangle hides the viewport overlay.
    /// </summary>
    private RectangleF _viewportWorldRect;
    /// <summary>
    /// Set by a left-button press and cleared by any button release, so mouse moves only navigate
    /// during a left drag.
    /// </summary>
    private bool _dragging;

    public event EventHandler<Point>? NavigateRequested;

    public LevelMinimapControl()
    {
        DoubleBuffered = true;
        BackColor = Color.FromArgb(18, 20, 26);
        Height = 68;
        Cursor = Cursors.Hand;
    }

    public void SetLevelAndBackground(RtLevel? level, Bitmap? fullBg)
    {
        _level = level;
        _miniBg?.Dispose();
        _miniBg = null;

        if (level != null && fullBg != null)
        {
            const int maxW = 1200;
            const int maxH = 160;
            const int minW = 256;
            const int minH = 32;
            // Quarter scale, clamped: a level 8192 px wide gives 2048, capped to 1200; one 224 px
            // tall gives 56, which lies inside 32..160 and is kept.
            int mw = Math.Min(maxW, Math.Max(minW, level.PixelWidth / 4));
            int mh = Math.Min(maxH, Math.Max(minH, level.PixelHeight / 4));

            _miniBg = new Bitmap(mw, mh);
            using var gfx = Graphics.FromImage(_miniBg);
            gfx.InterpolationMode = InterpolationMode.Bilinear;
            // The cached bitmap is only a pre-shrunk source; OnPaint stretches it again into
            // GetMapDestRect, so its aspect ratio need not match the level.
            gfx.DrawImage(fullBg, new Rectangle(0, 0, mw, mh));
        }

        Invalidate();
    }

    public void UpdateViewport(RectangleF worldTopDownRect)
    {
        _viewportWorldRect = worldTopDownRect;
        Invalidate();
    }

    private Rectangle GetMapDestRect()
    {
        if (_level == null) return Rectangle.Empty;

        const int pad = 4;
        int availW = Math.Max(16, ClientSize.Width - pad * 2);
        int availH = Math.Max(16, ClientSize.Height - pad * 2);

        // One uniform scale keeps the level's aspect ratio. For a 400x68 client and an 8192x224
        // level, the available area is 392x60, the scale is min(0.0479, 0.268), and the result is
        // 392x10 at (4, 29).
        float scale = Math.Min((float)availW / _level.PixelWidth, (float)availH / _level.PixelHeight);

        int destW = Math.Max(1, (int)(_level.PixelWidth * scale));
        int destH = Math.Max(1, (int)(_level.PixelHeight * scale));

        int x = pad + (availW - destW) / 2;
        int y = pad + (availH - destH) / 2;

        return new Rectangle(x, y, destW, destH);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left)
        {
            _dragging = true;
            EmitNavigate(e.Location);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging)
        {
            EmitNavigate(e.Location);
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragging = false;
    }

    private void EmitNavigate(Point pt)
    {
        if (_level == null) return;
        var dest = GetMapDestRect();
        if (dest.Width <= 0 || dest.Height <= 0) return;

        float normX = (float)(pt.X - dest.X) / dest.Width;
        float normY = (float)(pt.Y - dest.Y) / dest.Height;

        // Clamping maps a drag past the map's edges to the nearest edge instead of sending a
        // target outside the level.
        normX = Math.Clamp(normX, 0f, 1f);
        normY = Math.Clamp(normY, 0f, 1f);

        // Destino em coordenadas de pixel da fase.
        var target = new Point(
            (int)(normX * _level.PixelWidth),
            (int)(normY * _level.PixelHeight));

        // Y is not flipped here, unlike the markers in OnPaint, because the target uses the same
        // top-down frame as the viewport rectangle.
        NavigateRequested?.Invoke(this, target);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;

        if (_level == null || _miniBg == null)
        {
            using var brush = new SolidBrush(Color.FromArgb(120, 130, 150));
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString("Minimapa (carregue a ROM Rolling Thunder Rev 3)", Font, brush, ClientRectangle, sf);
            return;
        }

        var dest = GetMapDestRect();
        g.DrawImage(_miniBg, dest);

        float scaleX = (float)dest.Width / _level.PixelWidth;
        float scaleY = (float)dest.Height / _level.PixelHeight;

        // Grade vertical de divisão de chunk
        using var gridPen = new Pen(Color.FromArgb(55, Color.White), 1);
        // Starting at 1 skips the left border; each line marks a 256-pixel chunk boundary scaled
        // to the map.
        for (int c = 1; c < _level.WidthChunks; c++)
        {
            int x = dest.X + (int)(c * 256 * scaleX);
            g.DrawLine(gridPen, x, dest.Y, x, dest.Bottom);
        }

        // Marcadores de objetos/inimigos (quadradinho pequeno nas posições reais)
        using var objBrush = new SolidBrush(Color.FromArgb(220, 0, 225, 255));
        foreach (var obj in _level.Objects)
        {
            int px = dest.X + (int)(obj.WorldX * scaleX);
            // Object and enemy Y values count upward from the level's bottom, so they are
            // subtracted from PixelHeight before scaling.
            int py = dest.Y + (int)((_level.PixelHeight - obj.WorldY) * scaleY); // Y para cima
            // A 3x3 square centred on the scaled position keeps single-pixel positions visible.
            g.FillRectangle(objBrush, px - 1, py - 1, 3, 3);
        }

        using var eBrush = new SolidBrush(Color.FromArgb(240, 255, 80, 140));
        foreach (var en in _level.Enemies)
        {
            int px = dest.X + (int)(en.WorldX * scaleX);
            int py = dest.Y + (int)((_level.PixelHeight - en.WorldY) * scaleY);
            g.FillRectangle(eBrush, px - 1, py - 1, 3, 3);
        }

        // Retângulo do viewport atual (amarelo)
        if (_viewportWorldRect.Width > 0 && _viewportWorldRect.Height > 0)
        {
            var vp = new RectangleF(
                dest.X + _viewportWorldRect.X * scaleX,
                dest.Y + _viewportWorldRect.Y * scaleY,
                _viewportWorldRect.Width * scaleX,
                _viewportWorldRect.Height * scaleY);

            // Clipping keeps a viewport that runs past the level's ends from drawing outside the
            // map area.
            vp.Intersect(dest);

            using var vpBrush = new SolidBrush(Color.FromArgb(35, 255, 230, 80));
            using var vpPen = new Pen(Color.FromArgb(255, 230, 80), 1.5f);
            g.FillRectangle(vpBrush, vp);
            // The outline is at least 2 px in each dimension, so a very thin viewport on a tiny
            // map stays visible.
            g.DrawRectangle(vpPen, vp.X, vp.Y, Math.Max(2, vp.Width), Math.Max(2, vp.Height));
        }

        using var borderPen = new Pen(Color.FromArgb(75, 85, 105), 1);
        g.DrawRectangle(borderPen, dest);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _miniBg?.Dispose();
        }
        base.Dispose(disposing);
    }
}
