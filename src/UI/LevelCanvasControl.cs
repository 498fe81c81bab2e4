using System.Drawing.Drawing2D;
using RTEditor.Core;

namespace RTEditor.UI;

/// <summary>
/// Superfície de edição da fase: desenha o fundo em cache com zoom, grades, telas do cabeçalho,
/// objetos e inimigos, e aplica as ferramentas (selecionar/mover, colocar inimigo/objeto, pintar
/// bloco 32 px, colar tela 256 px) avisando antes e depois de cada mudança.
/// </summary>
/// <remarks>
/// Three coordinate spaces meet here: client pixels, top-down level pixels (client + scroll,
/// divided by Zoom; y = 0 is the top row of the level image) and world coordinates, whose Y counts
/// up from the level bottom (RtLevel.TopDownToWorldY). Chunks[cx, cy] has cy = 0 at the bottom;
/// MetatileIds[layer, col, row] counts the row top-down inside the screen.
/// </remarks>
public sealed class LevelCanvasControl : Control
{
    private static readonly float[] ZoomSteps = { 0.5f, 1f, 1.5f, 2f, 3f, 4f };

    private RtProject? _project;
    private RtLevel? _level;
    private float _zoom = 2f;
    private int _scrollX, _scrollY;
    private readonly HScrollBar _hBar = new() { Dock = DockStyle.Bottom, Visible = false };
    private readonly VScrollBar _vBar = new() { Dock = DockStyle.Right, Visible = false };
    private bool _syncingBars;

    // Alvo 1x1 para obter as caixas de colisão do decodificador sem pintar
    private readonly Bitmap _scratch = new(1, 1);

    private RtEnemy? _selectedEnemy;
    private RtObject? _selectedObject;

    // Estado dos gestos em andamento
    private bool _spaceDown;
    private bool _panning;
    private Point _panStartMouse;
    private Point _panStartScroll;
    private object? _dragEntity;
    private Point _dragStartLevel;
    private Point _dragStartWorld;
    private bool _dragMoved;
    private bool _stroking;
    private bool _strokeChanged;

    public event EventHandler? RequestOpenRom;
    /// <summary>Visible area in unzoomed top-down level pixels.</summary>
    public event EventHandler<RectangleF>? ViewportChanged;
    public event EventHandler<CursorWorldEventArgs>? CursorMovedWorld;
    /// <summary>Raised once before each change to the level (one undo step).</summary>
    public event EventHandler? BeforeLevelMutated;
    public event EventHandler? LevelMutated;
    public event EventHandler? SelectionChanged;
    /// <summary>(layer, metatile id) of the block under a right click with PaintMetatile.</summary>
    public event EventHandler<(int, int)>? MetatileEyedropped;
    /// <summary>A new preset copied from the screen under a right click with PaintChunk.</summary>
    public event EventHandler<RtChunkPreset>? ChunkEyedropped;

    public LevelCanvasControl()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        DoubleBuffered = true;
        TabStop = true;
        BackColor = Color.FromArgb(14, 16, 21);
        _hBar.ValueChanged += (_, _) => { if (!_syncingBars) ScrollTo(_hBar.Value, _scrollY); };
        _vBar.ValueChanged += (_, _) => { if (!_syncingBars) ScrollTo(_scrollX, _vBar.Value); };
        Controls.Add(_hBar);
        Controls.Add(_vBar);
    }

    /// <summary>
    /// Scale from level pixels to client pixels. Setting it keeps the level point at the centre of
    /// the view in place.
    /// </summary>
    public float Zoom
    {
        get => _zoom;
        set => SetZoom(value, new Point(ViewWidth / 2, ViewHeight / 2));
    }

    public bool ShowCollisionOverlay { get; set; }
    public bool ShowEnemies { get; set; } = true;
    public bool ShowObjects { get; set; } = true;
    public bool ShowGrid32 { get; set; }
    public bool ShowGrid256 { get; set; } = true;
    public bool ShowLayer0 { get; set; } = true;
    public bool ShowLayer1 { get; set; } = true;
    public bool ShowLayer2 { get; set; } = true;
    public EditorToolMode ToolMode { get; set; }
    public EnemyCatalogEntry? ActiveEnemyBrush { get; set; }
    public ObjectCatalogEntry? ActiveObjectBrush { get; set; }
    public RtChunkPreset? ActiveChunkBrush { get; set; }
    public int ActiveBgLayer { get; set; }
    public int ActiveMetatileId { get; set; }
    /// <summary>Direction bit (0x02 = facing left) written into a new enemy's InitState.</summary>
    public byte NewEnemyDirectionFlag { get; set; } = 0x02;
    public bool AutoSnapDoorsAndFloors { get; set; } = true;

    /// <summary>Selecting an enemy clears the selected object, so at most one is selected.</summary>
    public RtEnemy? SelectedEnemy
    {
        get => _selectedEnemy;
        set { _selectedEnemy = value; if (value != null) _selectedObject = null; Invalidate(); }
    }

    /// <summary>Selecting an object clears the selected enemy.</summary>
    public RtObject? SelectedObject
    {
        get => _selectedObject;
        set { _selectedObject = value; if (value != null) _selectedEnemy = null; Invalidate(); }
    }

    /// <summary>
    /// The bound level drawn with the layer and collision switches, in top-down level pixels. The
    /// canvas owns it; painting edits it in place, a full rebuild replaces it.
    /// </summary>
    public Bitmap? CachedBackground { get; private set; }

    private int ViewWidth => Math.Max(0, ClientSize.Width - (_vBar.Visible ? _vBar.Width : 0));
    private int ViewHeight => Math.Max(0, ClientSize.Height - (_hBar.Visible ? _hBar.Height : 0));
    private object? Selected => (object?)_selectedEnemy ?? _selectedObject;

    // ------------------------------------------------------------------
    // Fase, cache e vista
    // ------------------------------------------------------------------

    /// <summary>Shows the level from its top-left corner, with nothing selected.</summary>
    public void BindLevel(RtProject project, RtLevel level)
    {
        _project = project;
        _level = level;
        _selectedEnemy = null;
        _selectedObject = null;
        _dragEntity = null;
        _stroking = false;
        _hBar.Visible = _vBar.Visible = true;
        RebuildFullBackgroundCache();
        ScrollTo(0, 0);
    }

    /// <summary>Redraws the whole level background with the current switches and repaints.</summary>
    public void RebuildFullBackgroundCache()
    {
        if (_project != null && _level != null)
        {
            var old = CachedBackground;
            CachedBackground = _project.Gfx.RenderLevelBackground(_level, _project.MetatileLibraries,
                ShowLayer0, ShowLayer1, ShowLayer2, ShowCollisionOverlay);
            old?.Dispose();
        }
        Invalidate();
    }

    /// <summary>Redesenha só a tela (cx, cy) dentro do cache, renderizando-a como fase 1x1.</summary>
    private void RedrawScreen(int cx, int cy)
    {
        if (_project == null || _level == null || CachedBackground == null) return;
        var one = new RtLevel
        {
            LevelNumber = _level.LevelNumber,
            WidthChunks = 1,
            HeightChunks = 1,
            TileBank = _level.TileBank,
            Chunks = new[,] { { _level.Chunks[cx, cy] } }
        };
        using var bmp = _project.Gfx.RenderLevelBackground(one, _project.MetatileLibraries,
            ShowLayer0, ShowLayer1, ShowLayer2, ShowCollisionOverlay);
        // A tela renderizada é opaca: o modo normal basta (SourceCopy no libgdiplus apaga o resto)
        using var g = Graphics.FromImage(CachedBackground);
        g.DrawImage(bmp, new Rectangle(cx * 256, (_level.HeightChunks - 1 - cy) * 256, 256, 256));
        Invalidate();
    }

    /// <summary>Scrolls so that a point in top-down level pixels sits at the centre of the view.</summary>
    public void CenterOnWorldPoint(int x, int y)
    {
        ScrollTo((int)(x * _zoom) - ViewWidth / 2, (int)(y * _zoom) - ViewHeight / 2);
    }

    private void SetZoom(float zoom, Point anchor)
    {
        // O ponto da fase sob a âncora continua no mesmo lugar da tela
        float lx = (anchor.X + _scrollX) / _zoom, ly = (anchor.Y + _scrollY) / _zoom;
        _zoom = zoom;
        ScrollTo((int)(lx * zoom) - anchor.X, (int)(ly * zoom) - anchor.Y);
    }

    private void ScrollTo(int x, int y)
    {
        int cw = _level == null ? 0 : (int)Math.Ceiling(_level.PixelWidth * _zoom);
        int ch = _level == null ? 0 : (int)Math.Ceiling(_level.PixelHeight * _zoom);
        _scrollX = Math.Clamp(x, 0, Math.Max(0, cw - ViewWidth));
        _scrollY = Math.Clamp(y, 0, Math.Max(0, ch - ViewHeight));
        _syncingBars = true;
        SetBar(_hBar, cw, ViewWidth, _scrollX);
        SetBar(_vBar, ch, ViewHeight, _scrollY);
        _syncingBars = false;
        Invalidate();
        if (_level != null)
            ViewportChanged?.Invoke(this, new RectangleF(_scrollX / _zoom, _scrollY / _zoom, ViewWidth / _zoom, ViewHeight / _zoom));
    }

    private static void SetBar(ScrollBar bar, int content, int view, int value)
    {
        bar.Enabled = content > view;
        bar.Maximum = Math.Max(0, content - 1);
        bar.LargeChange = Math.Max(1, view);
        bar.SmallChange = 32;
        bar.Value = Math.Min(value, bar.Maximum);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        ScrollTo(_scrollX, _scrollY);
    }

    private Point ToLevel(Point client) =>
        new((int)Math.Floor((client.X + _scrollX) / _zoom), (int)Math.Floor((client.Y + _scrollY) / _zoom));

    private bool InLevel(Point lp) =>
        _level != null && lp.X >= 0 && lp.Y >= 0 && lp.X < _level.PixelWidth && lp.Y < _level.PixelHeight;

    /// <summary>Area of the level in view, in top-down level pixels, clipped to the level.</summary>
    private Rectangle VisibleLevelRect()
    {
        int x0 = Math.Max(0, (int)(_scrollX / _zoom)), y0 = Math.Max(0, (int)(_scrollY / _zoom));
        int x1 = Math.Min(_level!.PixelWidth, (int)Math.Ceiling((_scrollX + ViewWidth) / _zoom));
        int y1 = Math.Min(_level.PixelHeight, (int)Math.Ceiling((_scrollY + ViewHeight) / _zoom));
        return Rectangle.FromLTRB(x0, y0, Math.Max(x0, x1), Math.Max(y0, y1));
    }

    // ------------------------------------------------------------------
    // Pintura
    // ------------------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        if (_project == null || _level == null || CachedBackground == null)
        {
            using var hint = new SolidBrush(Color.FromArgb(140, 155, 180));
            var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString("Nenhuma ROM carregada.\nClique aqui (ou Ctrl+O) para abrir o rthunder.zip — Rolling Thunder Rev 3.",
                Font, hint, ClientRectangle, sf);
            return;
        }

        float z = _zoom;
        int levelH = _level.PixelHeight;
        var vis = VisibleLevelRect();
        g.SetClip(new Rectangle(0, 0, ViewWidth, ViewHeight));
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        // Só a parte visível do cache é copiada, já escalada
        g.DrawImage(CachedBackground, new RectangleF(vis.X * z - _scrollX, vis.Y * z - _scrollY, vis.Width * z, vis.Height * z),
            vis, GraphicsUnit.Pixel);
        g.TranslateTransform(-_scrollX, -_scrollY);

        if (ShowGrid32)
        {
            using var pen32 = new Pen(Color.FromArgb(45, Color.White), 1);
            for (int x = (vis.Left + 31) / 32 * 32; x <= vis.Right; x += 32) g.DrawLine(pen32, x * z, vis.Top * z, x * z, vis.Bottom * z);
            for (int y = (vis.Top + 31) / 32 * 32; y <= vis.Bottom; y += 32) g.DrawLine(pen32, vis.Left * z, y * z, vis.Right * z, y * z);
        }
        if (ShowGrid256)
        {
            using var pen256 = new Pen(Color.FromArgb(150, 90, 190, 255), 1);
            using var labelBrush = new SolidBrush(Color.FromArgb(170, 150, 210, 255));
            for (int x = (vis.Left + 255) / 256 * 256; x <= vis.Right; x += 256) g.DrawLine(pen256, x * z, vis.Top * z, x * z, vis.Bottom * z);
            for (int y = (vis.Top + 255) / 256 * 256; y <= vis.Bottom; y += 256) g.DrawLine(pen256, vis.Left * z, y * z, vis.Right * z, y * z);
            // Rótulo (cx, cy) de cada tela, com cy contado de baixo para cima como no cabeçalho
            for (int cx = vis.Left / 256; cx * 256 < vis.Right; cx++)
                for (int ty = vis.Top / 256; ty * 256 < vis.Bottom; ty++)
                    g.DrawString($"({cx},{_level.HeightChunks - 1 - ty})", Font, labelBrush, cx * 256 * z + 3, ty * 256 * z + 3);
        }

        DrawHeaderScreen(g, "INÍCIO", _level.StartChunkX, _level.StartChunkY, Color.FromArgb(80, 230, 120), 0);
        DrawHeaderScreen(g, "CHECKPOINT", _level.CheckpointChunkX, _level.CheckpointChunkY, Color.FromArgb(255, 210, 70), 1);
        DrawHeaderScreen(g, "FIM", _level.EndChunkX, _level.EndChunkY, Color.FromArgb(255, 90, 90), 2);

        Rectangle? selBox = null;
        var gfx = _project.Gfx;
        // Objetos por baixo dos inimigos, como na exportação PNG; entidades fora da vista são puladas
        if (ShowObjects)
            foreach (var o in _level.Objects)
            {
                if (o.WorldX < vis.Left - 64 || o.WorldX > vis.Right + 64) continue;
                var box = gfx.DrawObjectOnGraphics(g, o, levelH, z);
                if (o == _selectedObject) selBox = box;
            }
        if (ShowEnemies)
            foreach (var en in _level.Enemies)
            {
                if (en.WorldX < vis.Left - 64 || en.WorldX > vis.Right + 64) continue;
                var box = gfx.DrawEnemyOnGraphics(g, en, levelH, z);
                if (en == _selectedEnemy) selBox = box;
            }

        if (selBox is Rectangle b)
        {
            using var selPen = new Pen(Color.FromArgb(255, 240, 60), 2) { DashStyle = DashStyle.Dash };
            g.DrawRectangle(selPen, b.X * z - 2, b.Y * z - 2, b.Width * z + 4, b.Height * z + 4);
        }
    }

    private void DrawHeaderScreen(Graphics g, string label, int cx, int cy, Color color, int slot)
    {
        float z = _zoom;
        // A linha cy do cabeçalho conta de baixo para cima, como Chunks
        var r = new RectangleF(cx * 256 * z + 2, (_level!.HeightChunks - 1 - cy) * 256 * z + 2, 256 * z - 4, 256 * z - 4);
        using var pen = new Pen(Color.FromArgb(200, color), 2);
        using var back = new SolidBrush(Color.FromArgb(170, 10, 12, 16));
        using var fore = new SolidBrush(color);
        g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
        var size = g.MeasureString(label, Font);
        float ly = r.Bottom - (slot + 1) * (size.Height + 2);
        g.FillRectangle(back, r.X + 2, ly, size.Width, size.Height);
        g.DrawString(label, Font, fore, r.X + 2, ly);
    }

    // ------------------------------------------------------------------
    // Mouse e teclado
    // ------------------------------------------------------------------

    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Delete or Keys.Space || base.IsInputKey(keyData);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (_level == null || _project == null)
        {
            if (e.Button == MouseButtons.Left) RequestOpenRom?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (e.Button == MouseButtons.Middle || (e.Button == MouseButtons.Left && _spaceDown))
        {
            _panning = true;
            _panStartMouse = e.Location;
            _panStartScroll = new Point(_scrollX, _scrollY);
            Cursor = Cursors.SizeAll;
            return;
        }

        var lp = ToLevel(e.Location);
        if (!InLevel(lp)) return;
        int worldY = _level.TopDownToWorldY(lp.Y);

        switch (ToolMode)
        {
            case EditorToolMode.SelectMoveEntity when e.Button == MouseButtons.Left:
                var hit = HitTest(lp);
                if (hit is RtEnemy he) SelectedEnemy = he;
                else if (hit is RtObject ho) SelectedObject = ho;
                else { _selectedEnemy = null; _selectedObject = null; Invalidate(); }
                SelectionChanged?.Invoke(this, EventArgs.Empty);
                if (hit != null)
                {
                    _dragEntity = hit;
                    _dragStartLevel = lp;
                    _dragStartWorld = GetPos(hit);
                    _dragMoved = false;
                }
                break;

            case EditorToolMode.PlaceEnemy when e.Button == MouseButtons.Left && ActiveEnemyBrush != null:
                PlaceEnemy(ActiveEnemyBrush, lp.X, worldY);
                break;

            case EditorToolMode.PlaceObject when e.Button == MouseButtons.Left && ActiveObjectBrush != null:
                PlaceObject(ActiveObjectBrush, lp.X, worldY);
                break;

            case EditorToolMode.PaintMetatile when e.Button == MouseButtons.Left:
                _stroking = true;
                _strokeChanged = false;
                PaintBlockAt(lp);
                break;

            case EditorToolMode.PaintMetatile when e.Button == MouseButtons.Right:
            {
                var (cell, _, _, col, row) = BlockAt(lp);
                int id = cell.MetatileIds[ActiveBgLayer, col, row];
                // A paleta do MainForm não avisa a seleção de volta, então o pincel é trocado aqui
                ActiveMetatileId = id;
                MetatileEyedropped?.Invoke(this, (ActiveBgLayer, id));
                break;
            }

            case EditorToolMode.PaintChunk when e.Button == MouseButtons.Left && ActiveChunkBrush != null:
                PasteScreen(ActiveChunkBrush, lp);
                break;

            case EditorToolMode.PaintChunk when e.Button == MouseButtons.Right:
                ChunkEyedropped?.Invoke(this, CopyScreen(lp));
                break;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_level == null) return;

        if (_panning)
        {
            ScrollTo(_panStartScroll.X - (e.X - _panStartMouse.X), _panStartScroll.Y - (e.Y - _panStartMouse.Y));
            return;
        }

        var lp = ToLevel(e.Location);
        if (InLevel(lp))
        {
            int wy = _level.TopDownToWorldY(lp.Y);
            CursorMovedWorld?.Invoke(this, new CursorWorldEventArgs
            {
                WorldX = lp.X,
                WorldY = wy,
                ChunkX = lp.X >> 8,
                ChunkY = wy >> 8,
                MetaX = (lp.X & 0xFF) >> 5,
                MetaY = (lp.Y & 0xFF) >> 5
            });
        }

        if (_dragEntity != null && e.Button == MouseButtons.Left)
        {
            // Y do mundo cresce para cima, ao contrário da tela
            int nx = Math.Clamp(_dragStartWorld.X + lp.X - _dragStartLevel.X, 0, _level.PixelWidth - 1);
            int ny = Math.Clamp(_dragStartWorld.Y - (lp.Y - _dragStartLevel.Y), 0, _level.PixelHeight - 1);
            if (GetPos(_dragEntity) != new Point(nx, ny))
            {
                // Um único passo de desfazer para o arrasto inteiro
                if (!_dragMoved) { BeforeLevelMutated?.Invoke(this, EventArgs.Empty); _dragMoved = true; }
                SetPos(_dragEntity, nx, ny);
                Invalidate();
            }
        }
        else if (_stroking && e.Button == MouseButtons.Left && InLevel(lp))
        {
            PaintBlockAt(lp);
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_panning)
        {
            _panning = false;
            Cursor = Cursors.Default;
        }
        if (_dragEntity != null)
        {
            _dragEntity = null;
            if (_dragMoved) Mutated(true);
        }
        if (_stroking)
        {
            _stroking = false;
            if (_strokeChanged) Mutated(false);
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (_level == null) return;
        if ((ModifierKeys & Keys.Control) != 0)
        {
            // Próximo degrau da lista de zoom do MainForm, mantendo o ponto sob o mouse
            float next = e.Delta > 0
                ? ZoomSteps.FirstOrDefault(s => s > _zoom + 0.01f)
                : ZoomSteps.LastOrDefault(s => s < _zoom - 0.01f);
            if (next > 0) SetZoom(next, e.Location);
        }
        else if ((ModifierKeys & Keys.Shift) != 0 || !_vBar.Enabled)
            ScrollTo(_scrollX - e.Delta, _scrollY);
        else
            ScrollTo(_scrollX, _scrollY - e.Delta);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Space)
        {
            _spaceDown = true;
            e.Handled = true;
            return;
        }
        if (_level == null || Selected is not object sel) return;
        if (e.KeyCode == Keys.Delete)
        {
            DeleteSelectedEntity();
            e.Handled = true;
            return;
        }

        int step = e.Shift ? 8 : 1;
        var (dx, dy) = e.KeyCode switch
        {
            Keys.Left => (-step, 0),
            Keys.Right => (step, 0),
            Keys.Up => (0, step),
            Keys.Down => (0, -step),
            _ => (0, 0)
        };
        if (dx == 0 && dy == 0) return;
        e.Handled = true;
        var p = GetPos(sel);
        BeforeLevelMutated?.Invoke(this, EventArgs.Empty);
        SetPos(sel, Math.Clamp(p.X + dx, 0, _level.PixelWidth - 1), Math.Clamp(p.Y + dy, 0, _level.PixelHeight - 1));
        Mutated(true);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.KeyCode == Keys.Space) _spaceDown = false;
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        _spaceDown = false;
    }

    // ------------------------------------------------------------------
    // Entidades
    // ------------------------------------------------------------------

    /// <summary>After a change: repaint, LevelMutated, and SelectionChanged when the selection moved.</summary>
    private void Mutated(bool selectionChanged)
    {
        Invalidate();
        LevelMutated?.Invoke(this, EventArgs.Empty);
        if (selectionChanged) SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private static Point GetPos(object ent) => ent switch
    {
        RtEnemy en => new Point(en.WorldX, en.WorldY),
        RtObject o => new Point(o.WorldX, o.WorldY),
        _ => Point.Empty
    };

    private static void SetPos(object ent, int x, int y)
    {
        if (ent is RtEnemy en) { en.WorldX = x; en.WorldY = y; }
        else if (ent is RtObject o) { o.WorldX = x; o.WorldY = y; }
    }

    /// <summary>
    /// The shown enemy or object whose decoder box holds the point (top-down level pixels);
    /// enemies first, being drawn on top, and the last drawn first.
    /// </summary>
    private object? HitTest(Point lp)
    {
        using var g = Graphics.FromImage(_scratch);
        int h = _level!.PixelHeight;
        if (ShowEnemies)
            for (int i = _level.Enemies.Count - 1; i >= 0; i--)
                if (_project!.Gfx.DrawEnemyOnGraphics(g, _level.Enemies[i], h).Contains(lp)) return _level.Enemies[i];
        if (ShowObjects)
            for (int i = _level.Objects.Count - 1; i >= 0; i--)
                if (_project!.Gfx.DrawObjectOnGraphics(g, _level.Objects[i], h).Contains(lp)) return _level.Objects[i];
        return null;
    }

    private void PlaceEnemy(EnemyCatalogEntry brush, int worldX, int worldY)
    {
        var enemy = new RtEnemy
        {
            Type = brush.Type,
            // Só o bit de direção vem da escolha do painel; os outros bits são do catálogo
            InitState = (byte)((brush.DefaultInitState & ~0x02) | (NewEnemyDirectionFlag & 0x02)),
            Param2 = brush.DefaultParam2,
            Param3 = brush.DefaultParam3,
            WorldX = worldX,
            WorldY = worldY
        };
        if (AutoSnapDoorsAndFloors)
            (enemy.WorldY, enemy.FloorPlane) = SnapEnemyFloorAndPlane(worldX, worldY);

        BeforeLevelMutated?.Invoke(this, EventArgs.Empty);
        _level!.Enemies.Add(enemy);
        SelectedEnemy = enemy;
        Mutated(true);
    }

    private void PlaceObject(ObjectCatalogEntry brush, int worldX, int worldY)
    {
        var obj = new RtObject
        {
            Type = brush.Type,
            Subtype = brush.DefaultSubtype,
            FloorPlane = brush.DefaultFloorPlane,
            WorldX = worldX,
            WorldY = worldY
        };
        if (AutoSnapDoorsAndFloors && obj.IsDoor)
        {
            // Mesma regra do botão "Ajustar Y Porta": X na grade de 16 px, Y logo abaixo do limite
            // de 32 px mais próximo dentro da tela
            obj.WorldX = (obj.WorldX + 8) & ~0x0F;
            int chunkY = Math.Clamp(obj.WorldY >> 8, 0, _level!.HeightChunks - 1);
            int row = Math.Clamp(((obj.WorldY & 0xFF) + 16) / 32, 1, 8);
            obj.WorldY = chunkY * 256 + (row * 32 - 1);
        }

        BeforeLevelMutated?.Invoke(this, EventArgs.Empty);
        _level!.Objects.Add(obj);
        // Kit: a placa fica à esquerda da porta, apontando para ela, no mesmo piso
        if (brush.AlsoPlaceSign && brush.SignType != 0)
            _level.Objects.Add(new RtObject
            {
                Type = brush.SignType,
                FloorPlane = obj.FloorPlane,
                WorldX = Math.Max(0, obj.WorldX - 32),
                WorldY = obj.WorldY
            });
        SelectedObject = obj;
        Mutated(true);
    }

    /// <summary>Adds a copy of the selected enemy or object 16 px to its right and selects it.</summary>
    public void DuplicateSelectedEntity()
    {
        if (_level == null || Selected == null) return;
        BeforeLevelMutated?.Invoke(this, EventArgs.Empty);
        if (_selectedEnemy != null)
        {
            var copy = _selectedEnemy.Clone();
            copy.WorldX = Math.Min(copy.WorldX + 16, _level.PixelWidth - 1);
            _level.Enemies.Add(copy);
            SelectedEnemy = copy;
        }
        else if (_selectedObject != null)
        {
            var copy = _selectedObject.Clone();
            copy.WorldX = Math.Min(copy.WorldX + 16, _level.PixelWidth - 1);
            _level.Objects.Add(copy);
            SelectedObject = copy;
        }
        Mutated(true);
    }

    /// <summary>Removes the selected enemy or object from the level and clears the selection.</summary>
    public void DeleteSelectedEntity()
    {
        if (_level == null || Selected == null) return;
        BeforeLevelMutated?.Invoke(this, EventArgs.Empty);
        if (_selectedEnemy != null) _level.Enemies.Remove(_selectedEnemy);
        else _level.Objects.Remove(_selectedObject!);
        _selectedEnemy = null;
        _selectedObject = null;
        Mutated(true);
    }

    /// <summary>
    /// The floor at or below a world point, read from the layer-2 collision of the 8-px tile
    /// column at worldX: returns the world Y that puts feet on the first tile whose front (0x80)
    /// or back (0x40) plane has ground bits, with that plane, front first. With no floor below,
    /// the point's Y comes back with the front plane.
    /// </summary>
    public (int Y, byte Plane) SnapEnemyFloorAndPlane(int worldX, int worldY)
    {
        if (_project == null || _level == null) return (worldY, 0x80);
        int h = _level.PixelHeight;
        int x = Math.Clamp(worldX, 0, _level.PixelWidth - 1);
        var lib = _project.MetatileLibraries[2];
        // Os pés ficam na linha acima de (altura - Y), então a busca começa nessa linha da tela
        for (int ty = Math.Clamp(h - worldY, 0, h - 1) & ~7; ty < h; ty += 8)
        {
            var (cell, _, _, col, row) = BlockAt(new Point(x, ty));
            int id = cell.MetatileIds[2, col, row];
            if ((uint)id >= (uint)lib.Count) continue;
            int q = ((ty & 31) >> 3) * 4 + ((x & 31) >> 3);
            var raw = lib[id].RawBytes;
            var (_, p40, p80, _) = _project.Gfx.GetLayer2CollisionPlanes(raw[q * 2], raw[q * 2 + 1]);
            // Bits 1-2 = piso
            if ((p80 & 0x06) != 0) return (h - ty, 0x80);
            if ((p40 & 0x06) != 0) return (h - ty, 0x40);
        }
        return (worldY, 0x80);
    }

    // ------------------------------------------------------------------
    // Fundo: blocos e telas
    // ------------------------------------------------------------------

    /// <summary>Screen cell, its (cx, cy) with cy from the bottom, and the block (col, row) top-down.</summary>
    private (RtChunkCell Cell, int Cx, int Cy, int Col, int Row) BlockAt(Point lp)
    {
        int cx = lp.X >> 8, cy = _level!.HeightChunks - 1 - (lp.Y >> 8);
        return (_level.Chunks[cx, cy], cx, cy, (lp.X & 0xFF) >> 5, (lp.Y & 0xFF) >> 5);
    }

    private void PaintBlockAt(Point lp)
    {
        var (cell, cx, cy, col, row) = BlockAt(lp);
        if (cell.MetatileIds[ActiveBgLayer, col, row] == ActiveMetatileId) return;
        // O traço inteiro (clique + arrasto) é um passo de desfazer
        if (!_strokeChanged) { BeforeLevelMutated?.Invoke(this, EventArgs.Empty); _strokeChanged = true; }
        cell.MetatileIds[ActiveBgLayer, col, row] = ActiveMetatileId;
        RedrawScreen(cx, cy);
    }

    private void PasteScreen(RtChunkPreset preset, Point lp)
    {
        var (cell, cx, cy, _, _) = BlockAt(lp);
        BeforeLevelMutated?.Invoke(this, EventArgs.Empty);
        var layers = new[] { preset.Layer0, preset.Layer1, preset.Layer2 };
        // Preset [col, row] para MetatileIds[layer, col, row]
        for (int l = 0; l < 3; l++)
            for (int col = 0; col < 8; col++)
                for (int row = 0; row < 8; row++)
                    cell.MetatileIds[l, col, row] = layers[l][col, row];
        RedrawScreen(cx, cy);
        Mutated(false);
    }

    private RtChunkPreset CopyScreen(Point lp)
    {
        var (cell, cx, cy, _, _) = BlockAt(lp);
        var preset = new RtChunkPreset
        {
            Name = $"Nível {_level!.LevelNumber} — Tela ({cx},{cy}) (cópia)",
            SourceLevel = _level.LevelNumber,
            SourceChunkX = cx,
            SourceChunkY = cy,
            TileBank = _level.TileBank
        };
        for (int col = 0; col < 8; col++)
            for (int row = 0; row < 8; row++)
            {
                preset.Layer0[col, row] = cell.MetatileIds[0, col, row];
                preset.Layer1[col, row] = cell.MetatileIds[1, col, row];
                preset.Layer2[col, row] = cell.MetatileIds[2, col, row];
            }
        return preset;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CachedBackground?.Dispose();
            _scratch.Dispose();
        }
        base.Dispose(disposing);
    }
}
