/*
 * Builds the editor's main window, with a menu, a toolbar, tabbed palettes on the left, a level
 * canvas under a minimap in the centre and an inspector with an entity list on the right, and
 * connects all of them to a project of ten levels. A ROM set is checked and parsed into _project.
 * One level at a time is bound to the canvas as _currentLevel, and canvas events for mutation,
 * selection and the eyedropper feed back into the inspector, entity list, minimap and status bar
 * through OnLevelDataChanged and RefreshInspectorFromSelection. Inspector edits write directly
 * into the selected entity or the level header after PushUndoSnapshot, and the _suppressUiEvents
 * flag keeps control values set by code from being read as user edits. Undo and redo keep separate
 * stacks for each level. Saving serializes the project back into its ROM files and writes a zip,
 * and the test command can also write a temporary zip and start the emulator on it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RTEditor.Core;
using RTEditor.UI;

namespace RTEditor
{
    /// <summary>
    /// Owns every control of the window and the editing state its handlers share. Almost every
    /// handler first checks _project or _currentLevel for null, so the window can be used before
    /// any ROM is loaded without touching level data.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Null until a ROM set loads successfully, and a new load replaces the whole object. Most
        /// handlers return early while it is null, so menus and buttons do nothing without a loaded
        /// project.
        /// </summary>
        private RtProject? _project;
        /// <summary>
        /// Always one of _project.Levels, and SwitchToLevel is the only place it is assigned. Its
        /// LevelNumber minus one selects the undo and redo stacks, so level 1 uses index 0 and
        /// level 10 uses index 9.
        /// </summary>
        private RtLevel? _currentLevel;
        /// <summary>
        /// Set by OnLevelDataChanged and cleared only by a successful load or save. It drives the
        /// "modified" marker in the title and the save prompts shown on close and before an
        /// emulator test.
        /// </summary>
        private bool _hasUnsavedChanges;
        /// <summary>
        /// Guard for code that writes control values: while it is true, the change handlers return
        /// instead of treating the write as a user edit, which would push an undo snapshot and
        /// write back into the model. Each writer sets it back to false afterwards rather than
        /// restoring the earlier value, so an inner write ends an outer guard as well.
        /// </summary>
        private bool _suppressUiEvents;
        /// <summary>
        /// Path handed over by the launcher. It is read only once, in OnShown, to decide between
        /// loading directly and asking the user for a file.
        /// </summary>
        private readonly string? _startupRomPath;
        /// <summary>
        /// Executable that TestInMame starts. ConfigureMamePath replaces it with whatever file the
        /// user picks, and TestInMame asks for one whenever this path does not exist on disk.
        /// </summary>
        private string _mameExePath = @"C:\GEMINI_TESTE_AQUI\MAME\mame.exe";

        // Per-level undo / redo history (10 independent levels)
        private readonly Stack<RtLevel>[] _undoStacks = Enumerable.Range(0, 10).Select(_ => new Stack<RtLevel>()).ToArray();
        /// <summary>
        /// Same per-level layout as the undo stacks. PushUndoSnapshot clears the level's redo
        /// stack, so any new edit discards the states that a redo could have brought back.
        /// </summary>
        private readonly Stack<RtLevel>[] _redoStacks = Enumerable.Range(0, 10).Select(_ => new Stack<RtLevel>()).ToArray();

        // UI Controls
        private ComboBox _cmbLevels = null!;
        /// <summary>
        /// The five tool radios share the toolbar's flow panel as parent, so checking one unchecks
        /// the others automatically. Each one pushes its EditorToolMode to the canvas when it
        /// becomes checked.
        /// </summary>
        private RadioButton _rbToolSelect = null!;
        private RadioButton _rbToolEnemy = null!;
        private RadioButton _rbToolObject = null!;
        private RadioButton _rbToolBgMeta = null!;
        private RadioButton _rbToolBgChunk = null!;
        private ComboBox _cmbZoom = null!;
        private CheckBox _chkCollision = null!;
        private CheckBox _chkEnemies = null!;
        private CheckBox _chkObjects = null!;
        private CheckBox _chkGrid32 = null!;
        private CheckBox _chkGrid256 = null!;
        /// <summary>
        /// The tab order matters: the tab handler and OnKeyDown both treat indices 0 to 3 as the
        /// enemy, object, block and screen tools. Index 4, the sprite gallery, selects no tool.
        /// </summary>
        private TabControl _leftTabs = null!;

        // Left Palette Tabs Controls
        private TilePaletteControl _enemyPalette = null!;
        /// <summary>
        /// Index 0 sets the canvas flag for newly placed enemies to 0x02 and index 1 sets it to
        /// 0x00. The flag is sent to the canvas only when the selection changes.
        /// </summary>
        private ComboBox _cmbNewEnemyDir = null!;
        private Label _lblEnemyBrushDesc = null!;

        private TilePaletteControl _objectPalette = null!;
        /// <summary>
        /// Sent to the canvas's AutoSnapDoorsAndFloors only when the user toggles it. Its initial
        /// checked state is set before the handler is attached, so it is not pushed at
        /// construction.
        /// </summary>
        private CheckBox _chkAutoSnapDoors = null!;
        private Label _lblObjectBrushDesc = null!;

        private ComboBox _cmbBgLayer = null!;
        private TilePaletteControl _metatilePalette = null!;
        private Label _lblMetaCollisionDesc = null!;
        /// <summary>
        /// Index 0 lists every chunk preset. Index n, from 1 to 10, keeps only the presets whose
        /// SourceLevel equals n.
        /// </summary>
        private ComboBox _cmbChunkFilter = null!;
        private TilePaletteControl _chunkPalette = null!;
        /// <summary>
        /// Bank (0 to 7) and palette (0 to 127) choose what the raw sprite gallery renders. Every
        /// change to these, or to the two flip boxes, rebuilds all 128 thumbnails.
        /// </summary>
        private NumericUpDown _nudSprBank = null!;
        private NumericUpDown _nudSprPalette = null!;
        private CheckBox _chkSprFlipX = null!;
        private CheckBox _chkSprFlipY = null!;
        /// <summary>
        /// Gallery for viewing only: no selection handler is attached to it, so picking a sprite
        /// here does not change any canvas brush.
        /// </summary>
        private TilePaletteControl _rawSpritePalette = null!;

        // Main Canvas & Minimap
        private LevelMinimapControl _minimap = null!;
        /// <summary>
        /// Created in BuildUi after the toolbar and the left panel. Lambdas built before it exists
        /// read _canvas only when they run, never while they are being built.
        /// </summary>
        private LevelCanvasControl _canvas = null!;

        // Right Inspector Panel
        private PictureBox _picSelectedPreview = null!;
        private Label _lblSelectedTitle = null!;
        /// <summary>
        /// At most one of the three property panels is visible at a time, chosen by
        /// RefreshInspectorFromSelection from the canvas selection. All three fill the same
        /// container, so visibility is the only thing that decides which one shows.
        /// </summary>
        private Panel _pnlEnemyProps = null!;
        private Panel _pnlObjectProps = null!;
        private Panel _pnlLevelProps = null!;

        // Enemy inspector fields
        private ComboBox _cmbInsEnemyType = null!;
        private NumericUpDown _nudInsEnemyVariant = null!;
        private ComboBox _cmbInsEnemyPose = null!;
        private NumericUpDown _nudInsEnemyStateRaw = null!;
        private CheckBox _chkInsEnemyLeft = null!;
        private NumericUpDown _nudInsEnemyX = null!;
        private NumericUpDown _nudInsEnemyY = null!;
        /// <summary>
        /// Combo indices 0, 1 and 2 stand for floor-plane bytes 0x80, 0x40 and 0xC0. The mapping is
        /// written out in both RefreshInspectorFromSelection and ApplyEnemyInspectorEdits, so the
        /// two must stay in step.
        /// </summary>
        private ComboBox _cmbInsEnemyPlane = null!;
        private NumericUpDown _nudInsEnemyParam2 = null!;
        private NumericUpDown _nudInsEnemyParam3 = null!;

        // Object inspector fields
        private ComboBox _cmbInsObjType = null!;
        /// <summary>
        /// Door reward choice. It never changes the object directly: it writes a new raw subtype
        /// value, and that write then reaches the model through ApplyObjectInspectorEdits.
        /// </summary>
        private ComboBox _cmbInsDoorReward = null!;
        private CheckBox _chkInsDoorUpperBit = null!;
        /// <summary>
        /// Single route for subtype changes: the reward combo and the upper-bit checkbox both write
        /// here, and its ValueChanged handler runs ApplyObjectInspectorEdits, which copies this
        /// byte into the object.
        /// </summary>
        private NumericUpDown _nudInsObjSubRaw = null!;
        private ComboBox _cmbInsObjPlane = null!;
        private NumericUpDown _nudInsObjX = null!;
        private NumericUpDown _nudInsObjY = null!;

        // Level props fields
        private Label _lblLvlDimensions = null!;
        private ComboBox _cmbLvlTileBank = null!;
        private NumericUpDown _nudLvlStartX = null!;
        private NumericUpDown _nudLvlStartY = null!;
        private NumericUpDown _nudLvlCheckX = null!;
        private NumericUpDown _nudLvlCheckY = null!;
        private NumericUpDown _nudLvlEndX = null!;
        private NumericUpDown _nudLvlEndY = null!;
        /// <summary>
        /// Mirrors the project's SyncEnemiesToBothDifficulties flag. TryLoadRomFromPath copies its
        /// current state into each newly loaded project.
        /// </summary>
        private CheckBox _chkSyncDifficulties = null!;

        // Entities list
        private ListBox _lstEntities = null!;
        /// <summary>
        /// Runs parallel to _lstEntities.Items: entry i is the RtEnemy or RtObject shown on row i.
        /// That lets a selected row be turned back into a model object, and lets a model object be
        /// found with IndexOf so its row can be highlighted.
        /// </summary>
        private readonly List<object> _entityListBacking = new();

        // Status Strip
        private ToolStripStatusLabel _stsRomStatus = null!;
        private ToolStripStatusLabel _stsCursor = null!;
        /// <summary>
        /// Free-space readout. UpdateCapacityStatus refreshes it after every data change with a
        /// test-only serialization, and SaveRom refreshes it with the stats from the real one.
        /// </summary>
        private ToolStripStatusLabel _stsCapacity = null!;

        // Filtered chunk presets for current filter
        private List<RtChunkPreset> _filteredChunkPresets = new();

        /// <summary>
        /// Applies window styling and builds every control, but loads nothing itself; any ROM load
        /// waits for OnShown, after the window is on screen. A failure while reading the
        /// executable's associated icon is ignored, so the form simply opens with the default icon.
        /// </summary>
        public MainForm(string? startupRomPath = null)
        {
            _startupRomPath = startupRomPath;
            Text = "RTEditor — Rolling Thunder Level Editor (Exige Rev 3)";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Size = new System.Drawing.Size(1500, 920);
            MinimumSize = new System.Drawing.Size(1180, 720);
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(24, 27, 34);
            ForeColor = System.Drawing.Color.FromArgb(230, 235, 245);
            Font = new System.Drawing.Font("Segoe UI", 9F);
            // The form's OnKeyDown sees each key before the focused control does, which is what
            // the single-letter tool shortcuts depend on.
            KeyPreview = true;

            BuildUi();
        }

        /// <summary>
        /// Runs once the window is first shown. It either loads the startup path or offers the open
        /// dialog, and answering No leaves an empty editor with no project.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!string.IsNullOrWhiteSpace(_startupRomPath) &&
                (File.Exists(_startupRomPath) || Directory.Exists(_startupRomPath)))
            {
                // An existing file or an existing directory is accepted here, because
                // TryLoadRomFromPath handles both a zip and a folder of extracted files.
                TryLoadRomFromPath(_startupRomPath);
            }
            else if (MessageBox.Show(this,
                "Bem-vindo ao RTEditor!\n\n" +
                "Para começar a editar Background, Sprites (Inimigos) e Objetos dos Níveis 1 ao 10, selecione a ROM do Rolling Thunder (MAME).\n\n" +
                "⚠ ATENÇÃO: O editor exige obrigatoriamente a Revisão 3 (rthunder.zip).\n\nDeseja selecionar o arquivo rthunder.zip agora?",
                "RTEditor — Carregar ROM Rolling Thunder (Rev 3)", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                OpenRomDialog();
            }
        }

        /// <summary>
        /// Intercepts closing only while there are unsaved edits. Yes saves first, No closes
        /// without saving, and Cancel keeps the window open.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_hasUnsavedChanges)
            {
                var result = MessageBox.Show(this,
                    "Existem alterações não salvas nos níveis.\nDeseja salvar a ROM antes de sair?",
                    "RTEditor — Alterações Não Salvas", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);

                if (result == DialogResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                if (result == DialogResult.Yes)
                {
                    // SaveRom also returns false when the user cancels its file dialog or the
                    // write fails, so the window stays open in both cases and the edits are kept.
                    if (!SaveRom(false)) { e.Cancel = true; return; }
                }
            }
            base.OnFormClosing(e);
        }

        // ------------------------------------------------------------------
        // UI Construction
        // ------------------------------------------------------------------

        private void BuildUi()
        {
            // Builds the three regions, then docks them. Every canvas event is wired here, before
            // any level is bound, so the first SwitchToLevel already has the inspector, minimap
            // and status bar listening.
            var menuStrip = BuildMenuStrip();
            var topToolbar = BuildTopToolbar();
            var statusStrip = BuildStatusStrip();

            // Left Sidebar (Palettes)
            var leftPanel = BuildLeftPalettesPanel();
            // Initial sidebar widths; the splitters added below let the user drag them wider or
            // narrower at run time.
            leftPanel.Dock = DockStyle.Left;
            leftPanel.Width = 362;

            // Right Sidebar (Inspector & Entity List)
            var rightPanel = BuildRightInspectorPanel();
            rightPanel.Dock = DockStyle.Right;
            rightPanel.Width = 336;

            // Center Viewport (Minimap Top + Level Canvas)
            var centerPanel = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.FromArgb(18, 20, 26) };
            _minimap = new LevelMinimapControl { Dock = DockStyle.Top, Height = 68 };
            // Minimap points go straight into CenterOnWorldPoint, while the entity list converts Y
            // with WorldToTopDownY first, so the minimap reports points in the canvas's own
            // coordinates.
            _minimap.NavigateRequested += (_, pt) => _canvas.CenterOnWorldPoint(pt.X, pt.Y);

            var minimapSep = new Panel { Dock = DockStyle.Top, Height = 2, BackColor = System.Drawing.Color.FromArgb(45, 52, 66) };

            _canvas = new LevelCanvasControl { Dock = DockStyle.Fill };
            _canvas.RequestOpenRom += (_, _) => OpenRomDialog();
            _canvas.ViewportChanged += (_, rect) => _minimap.UpdateViewport(rect);
            _canvas.CursorMovedWorld += Canvas_CursorMovedWorld;
            // BeforeLevelMutated fires before the canvas changes any data, so the snapshot holds
            // the state to return to. LevelMutated fires afterwards, then marks the project dirty
            // and refreshes the list, minimap and capacity readout.
            _canvas.BeforeLevelMutated += (_, _) => PushUndoSnapshot();
            _canvas.LevelMutated += (_, _) => OnLevelDataChanged();
            _canvas.SelectionChanged += (_, _) => RefreshInspectorFromSelection();
            // Item1 is the layer and Item2 the metatile index. The layer combo is written under
            // suppression so its handler does not run; the palette is then rebuilt by hand for
            // that layer before the index is selected, because indices refer to the chosen layer's
            // library.
            _canvas.MetatileEyedropped += (_, info) =>
            {
                _suppressUiEvents = true;
                _cmbBgLayer.SelectedIndex = info.Item1;
                _suppressUiEvents = false;
                RebuildMetatilePalette();
                _metatilePalette.SelectedIndex = info.Item2;
                UpdateLayer2CollisionDescription(info.Item2);
            };
            _canvas.ChunkEyedropped += (_, preset) =>
            {
                if (_project == null) return;
                // An eyedropped screen is inserted at the front so it is item 0 in the unfiltered
                // palette; a filter for another level hides it, so the brush is set from the preset.
                _project.ChunkPresets.Insert(0, preset);
                // RebuildChunkPalette refilters the list and points the brush at the first preset
                // in it, so the brush has to be set again afterwards.
                RebuildChunkPalette();
                // IndexOf returns -1 when the current filter hides the new preset, which leaves no
                // palette cell selected while the brush is still set below.
                _chunkPalette.SelectedIndex = _filteredChunkPresets.IndexOf(preset);
                _canvas.ActiveChunkBrush = preset;
            };

            // Docking lays out controls starting from the last one added, so the minimap takes the
            // top edge, the separator sits under it and the canvas, added first, fills what is
            // left.
            centerPanel.Controls.Add(_canvas);
            centerPanel.Controls.Add(minimapSep);
            centerPanel.Controls.Add(_minimap);

            // Sidebar resize splitters (drag the left/right palette + inspector boundaries)
            var leftSplitter = new Splitter
            {
                Dock = DockStyle.Left,
                Width = 4,
                BackColor = System.Drawing.Color.FromArgb(38, 44, 56)
            };
            var rightSplitter = new Splitter
            {
                Dock = DockStyle.Right,
                Width = 4,
                BackColor = System.Drawing.Color.FromArgb(38, 44, 56)
            };

            // Same rule at form level: the status strip is docked first at the bottom, then the
            // menu and toolbar at the top, then the side panels with their splitters, and the
            // centre panel, added first, fills the rest.
            Controls.Add(centerPanel);
            Controls.Add(rightSplitter);
            Controls.Add(rightPanel);
            Controls.Add(leftSplitter);
            Controls.Add(leftPanel);
            Controls.Add(topToolbar);
            Controls.Add(menuStrip);
            Controls.Add(statusStrip);

            // Registers the menu strip as the form's main menu.
            MainMenuStrip = menuStrip;
        }

        /// <summary>
        /// Builds the File, Edit, View and Help menus. Each item calls the same methods the toolbar
        /// and inspector use, so menu and button paths behave the same way.
        /// </summary>
        private MenuStrip BuildMenuStrip()
        {
            var menu = new MenuStrip
            {
                BackColor = System.Drawing.Color.FromArgb(20, 23, 30),
                ForeColor = System.Drawing.Color.FromArgb(230, 235, 245),
                Renderer = new ToolStripProfessionalRenderer(new DarkColorTable())
            };

            // File
            var fileMenu = new ToolStripMenuItem("&Arquivo");
            // Ctrl+O opens a zip. The folder entry just below has no shortcut and calls
            // TryLoadRomFromPath with a directory instead of a file.
            var openRom = new ToolStripMenuItem("📂 Carregar ROM (.zip — Exige Rev 3)...", null, (_, _) => OpenRomDialog()) { ShortcutKeys = Keys.Control | Keys.O };
            var openFolder = new ToolStripMenuItem("📁 Carregar Pasta de ROMs Extraída (Rev 3)...", null, (_, _) => OpenRomFolderDialog());
            var saveRom = new ToolStripMenuItem("💾 Salvar ROM (.zip)", null, (_, _) => SaveRom(false)) { ShortcutKeys = Keys.Control | Keys.S };
            // Save As always opens the save dialog; plain Save opens it only when the project was
            // not loaded from a zip or has no source path.
            var saveRomAs = new ToolStripMenuItem("💾 Salvar ROM Como...", null, (_, _) => SaveRom(true)) { ShortcutKeys = Keys.Control | Keys.Shift | Keys.S };
            var exportPng = new ToolStripMenuItem("🖼 Exportar Nível Atual como PNG...", null, (_, _) => ExportCurrentLevelPng()) { ShortcutKeys = Keys.Control | Keys.E };
            var setMamePath = new ToolStripMenuItem("⚙ Configurar Executável do MAME...", null, (_, _) => ConfigureMamePath());
            // F5 saves (after asking) and starts the emulator; TestInMame works out whether the
            // saved zip can be used directly or a temporary copy must be written.
            var testMame = new ToolStripMenuItem("▶ Salvar e Testar no MAME", null, (_, _) => TestInMame()) { ShortcutKeys = Keys.F5 };
            var exitApp = new ToolStripMenuItem("Sair", null, (_, _) => Close());

            fileMenu.DropDownItems.AddRange(new ToolStripItem[] {
                openRom, openFolder, new ToolStripSeparator(),
                saveRom, saveRomAs, new ToolStripSeparator(),
                exportPng, new ToolStripSeparator(),
                setMamePath, testMame, new ToolStripSeparator(),
                exitApp
            });

            // Edit
            var editMenu = new ToolStripMenuItem("&Editar");
            var undo = new ToolStripMenuItem("↩ Desfazer", null, (_, _) => PerformUndo()) { ShortcutKeys = Keys.Control | Keys.Z };
            var redo = new ToolStripMenuItem("↪ Refazer", null, (_, _) => PerformRedo()) { ShortcutKeys = Keys.Control | Keys.Y };
            // Both duplicate and delete run on the canvas, which raises its own before and after
            // mutation events, so undo and the dirty flag are handled through those event
            // handlers.
            var duplicate = new ToolStripMenuItem("📋 Duplicar Inimigo/Objeto Selecionado", null, (_, _) => _canvas.DuplicateSelectedEntity()) { ShortcutKeys = Keys.Control | Keys.D };
            var deleteSel = new ToolStripMenuItem("🗑 Excluir Selecionado", null, (_, _) => _canvas.DeleteSelectedEntity());
            var clearEnemies = new ToolStripMenuItem("Limpar Todos os Inimigos deste Nível", null, (_, _) => ClearLevelEntities(true));
            var clearObjects = new ToolStripMenuItem("Limpar Todos os Objetos deste Nível", null, (_, _) => ClearLevelEntities(false));

            editMenu.DropDownItems.AddRange(new ToolStripItem[] {
                undo, redo, new ToolStripSeparator(),
                duplicate, deleteSel, new ToolStripSeparator(),
                clearEnemies, clearObjects
            });

            // View
            var viewMenu = new ToolStripMenuItem("E&xibir");
            // Each item flips one layer's visibility; ToggleBgLayerVisibility rebuilds the cached
            // background, because hidden layers are left out of that image.
            var toggleL0 = new ToolStripMenuItem("Mostrar Camada 0 (Parede / Fundo)", null, (_, _) => ToggleBgLayerVisibility(0));
            var toggleL1 = new ToolStripMenuItem("Mostrar Camada 1 (Meio / Corrimãos)", null, (_, _) => ToggleBgLayerVisibility(1));
            var toggleL2 = new ToolStripMenuItem("Mostrar Camada 2 (Frente)", null, (_, _) => ToggleBgLayerVisibility(2));
            // Turns all three layers on at once and rebuilds the cached background, then hands the
            // new image to the minimap so both views match.
            var showAll = new ToolStripMenuItem("Mostrar Todas as Camadas", null, (_, _) =>
            {
                _canvas.ShowLayer0 = _canvas.ShowLayer1 = _canvas.ShowLayer2 = true;
                _canvas.RebuildFullBackgroundCache();
                _minimap.SetLevelAndBackground(_currentLevel!, _canvas.CachedBackground!);
            });

            viewMenu.DropDownItems.AddRange(new ToolStripItem[] { toggleL0, toggleL1, toggleL2, new ToolStripSeparator(), showAll });

            // Help
            var helpMenu = new ToolStripMenuItem("A&juda");
            var guide = new ToolStripMenuItem("Atalhos e Guia Rápido...", null, (_, _) => ShowQuickGuide());
            helpMenu.DropDownItems.Add(guide);

            menu.Items.AddRange(new ToolStripItem[] { fileMenu, editMenu, viewMenu, helpMenu });

            // Recolours the top-level items and their direct children only, which covers every
            // item these menus hold.
            foreach (ToolStripMenuItem item in menu.Items)
            {
                item.ForeColor = System.Drawing.Color.FromArgb(230, 235, 245);
                foreach (ToolStripItem sub in item.DropDownItems)
                    sub.ForeColor = System.Drawing.Color.FromArgb(230, 235, 245);
            }

            return menu;
        }

        /// <summary>
        /// Builds the toolbar: file buttons, level navigation, tool radios, zoom, overlay
        /// checkboxes and a test button docked to the right.
        /// </summary>
        private Panel BuildTopToolbar()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = System.Drawing.Color.FromArgb(30, 34, 44),
                Padding = new Padding(6)
            };

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = false
            };

            // File Operations
            var btnLoad = CreateToolbarButton("📂 ROM", System.Drawing.Color.FromArgb(48, 88, 145), 64);
            btnLoad.Click += (_, _) => OpenRomDialog();
            flow.Controls.Add(btnLoad);

            var btnSave = CreateToolbarButton("💾 Salvar", System.Drawing.Color.FromArgb(40, 118, 72), 72);
            btnSave.Click += (_, _) => SaveRom(false);
            flow.Controls.Add(btnSave);

            flow.Controls.Add(CreateToolbarSep());

            // Level Selector Navigation
            var btnPrev = CreateToolbarButton("◀", System.Drawing.Color.FromArgb(46, 52, 66), 26);
            // Changing the index raises SelectedIndexChanged, whose handler calls SwitchToLevel;
            // index 0 is the lower limit.
            btnPrev.Click += (_, _) => { if (_cmbLevels.SelectedIndex > 0) _cmbLevels.SelectedIndex--; };
            flow.Controls.Add(btnPrev);

            _cmbLevels = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 176,
                BackColor = System.Drawing.Color.FromArgb(40, 45, 58),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(2, 4, 2, 0)
            };
            // Levels 1 to 5 are shown as Story 1 and 6 to 10 as Story 2, each with Areas 1 to 5;
            // level 7 gives (7-1)/5+1 = 2 and (7-1)%5+1 = 2, so "Story 2 - Area 2".
            for (int i = 1; i <= 10; i++)
                _cmbLevels.Items.Add($"Nível {i} (Story {(i - 1) / 5 + 1} - Area {((i - 1) % 5) + 1})");
            // Ignored while suppressed, which TryLoadRomFromPath relies on so it can call
            // SwitchToLevel itself.
            _cmbLevels.SelectedIndexChanged += (_, _) =>
            {
                if (_suppressUiEvents || _project == null || _cmbLevels.SelectedIndex < 0) return;
                SwitchToLevel(_cmbLevels.SelectedIndex);
            };
            flow.Controls.Add(_cmbLevels);

            var btnNext = CreateToolbarButton("▶", System.Drawing.Color.FromArgb(46, 52, 66), 26);
            // The upper limit is the last item, index 9, so the Next button does nothing on level
            // 10.
            btnNext.Click += (_, _) => { if (_cmbLevels.SelectedIndex < _cmbLevels.Items.Count - 1) _cmbLevels.SelectedIndex++; };
            flow.Controls.Add(btnNext);

            flow.Controls.Add(CreateToolbarSep());

            // Mode Toggles
            _rbToolSelect = CreateToolRadio("🖱 Selecionar", true, EditorToolMode.SelectMoveEntity);
            _rbToolEnemy = CreateToolRadio("👾 +Inimigo", false, EditorToolMode.PlaceEnemy);
            _rbToolObject = CreateToolRadio("🚪 +Objeto", false, EditorToolMode.PlaceObject);
            _rbToolBgMeta = CreateToolRadio("🧱 Bloco 32", false, EditorToolMode.PaintMetatile);
            _rbToolBgChunk = CreateToolRadio("🖼 Tela 256", false, EditorToolMode.PaintChunk);
            flow.Controls.AddRange(new Control[] { _rbToolSelect, _rbToolEnemy, _rbToolObject, _rbToolBgMeta, _rbToolBgChunk });

            flow.Controls.Add(CreateToolbarSep());

            // Zoom Selector
            _cmbZoom = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 62,
                BackColor = System.Drawing.Color.FromArgb(40, 45, 58),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(2, 4, 2, 0)
            };
            _cmbZoom.Items.AddRange(new object[] { "50%", "100%", "150%", "200%", "300%", "400%" });
            // Index 3 is 200%. It is set before the handler is attached, so nothing touches the
            // canvas here, which is just as well because the canvas does not exist yet.
            _cmbZoom.SelectedIndex = 3;
            _cmbZoom.SelectedIndexChanged += (_, _) =>
            {
                if (_suppressUiEvents) return;
                // Array indices line up with the combo items: index 0 gives 0.5 and index 5 gives
                // 4.
                float[] zooms = { 0.5f, 1f, 1.5f, 2f, 3f, 4f };
                if (_cmbZoom.SelectedIndex >= 0) _canvas.Zoom = zooms[_cmbZoom.SelectedIndex];
            };
            flow.Controls.Add(_cmbZoom);

            // Overlay Checkboxes
            _chkCollision = CreateTopCheck("Colisão", false, v => { _canvas.ShowCollisionOverlay = v; _canvas.RebuildFullBackgroundCache(); });
            _chkEnemies = CreateTopCheck("Inimigos", true, v => { _canvas.ShowEnemies = v; _canvas.Invalidate(); });
            _chkObjects = CreateTopCheck("Objetos", true, v => { _canvas.ShowObjects = v; _canvas.Invalidate(); });
            _chkGrid32 = CreateTopCheck("Grade 32", false, v => { _canvas.ShowGrid32 = v; _canvas.Invalidate(); });
            _chkGrid256 = CreateTopCheck("Telas", true, v => { _canvas.ShowGrid256 = v; _canvas.Invalidate(); });

            flow.Controls.AddRange(new Control[] { _chkCollision, _chkEnemies, _chkObjects, _chkGrid32, _chkGrid256 });

            // Test Button
            var btnTest = CreateToolbarButton("▶ Testar MAME", System.Drawing.Color.FromArgb(165, 85, 30), 116);
            // Docked right and added after the fill-docked flow panel, so it is laid out first and
            // keeps its width when the window shrinks.
            btnTest.Dock = DockStyle.Right;
            btnTest.Click += (_, _) => TestInMame();

            panel.Controls.Add(flow);
            panel.Controls.Add(btnTest);

            return panel;
        }

        /// <summary>
        /// Builds the five palette tabs. Choosing an item in a palette sets the matching canvas
        /// brush and switches to the matching tool.
        /// </summary>
        private Panel BuildLeftPalettesPanel()
        {
            var panel = new Panel
            {
                BackColor = System.Drawing.Color.FromArgb(26, 29, 37),
                Padding = new Padding(4)
            };

            _leftTabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new System.Drawing.Font("Segoe UI", 8.8F, FontStyle.Regular)
            };

            // Enemies Tab
            var tabEnemies = new TabPage("👾 Inimigos") { BackColor = System.Drawing.Color.FromArgb(26, 29, 37), Padding = new Padding(6) };
            var enemiesTopPanel = new Panel { Dock = DockStyle.Top, Height = 36 };
            enemiesTopPanel.Controls.Add(new Label { Text = "Direção Inicial:", Location = new System.Drawing.Point(2, 8), AutoSize = true, ForeColor = System.Drawing.Color.White });
            _cmbNewEnemyDir = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(98, 5),
                Width = 216,
                BackColor = System.Drawing.Color.FromArgb(40, 45, 58),
                ForeColor = System.Drawing.Color.White
            };
            _cmbNewEnemyDir.Items.AddRange(new object[] { "Olhando para Esquerda (Padrão)", "Olhando para Direita" });
            _cmbNewEnemyDir.SelectedIndex = 0;
            _cmbNewEnemyDir.SelectedIndexChanged += (_, _) =>
            {
                // The initial index is set before this handler is attached, so the canvas keeps
                // its own default until the user changes the direction.
                _canvas.NewEnemyDirectionFlag = _cmbNewEnemyDir.SelectedIndex == 0 ? (byte)0x02 : (byte)0x00;
            };
            enemiesTopPanel.Controls.Add(_cmbNewEnemyDir);

            _lblEnemyBrushDesc = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 64,
                Padding = new Padding(4),
                BackColor = System.Drawing.Color.FromArgb(20, 23, 30),
                ForeColor = System.Drawing.Color.FromArgb(180, 210, 245),
                Text = "Selecione um inimigo acima e clique no mapa."
            };

            _enemyPalette = new TilePaletteControl
            {
                Dock = DockStyle.Fill,
                CellSize = 72,
                ImageSize = 48,
                ShowLabels = true
            };
            // The palette index is the index into RtCatalog.Enemies, because
            // PopulateAllAssetPalettes builds the items in catalog order; picking one also
            // switches to the place-enemy tool.
            _enemyPalette.SelectedIndexChanged += (_, idx) =>
            {
                if (idx >= 0 && idx < RtCatalog.Enemies.Count)
                {
                    var entry = RtCatalog.Enemies[idx];
                    _canvas.ActiveEnemyBrush = entry;
                    SelectToolRadio(_rbToolEnemy, EditorToolMode.PlaceEnemy);
                    _lblEnemyBrushDesc.Text = $"{entry.Name} [{entry.Category}]\n{entry.Description}";
                }
            };

            // The fill-docked palette is added first and the top and bottom panels later, so the
            // palette takes the space left between them; the same order is used for every tab.
            tabEnemies.Controls.Add(_enemyPalette);
            tabEnemies.Controls.Add(_lblEnemyBrushDesc);
            tabEnemies.Controls.Add(enemiesTopPanel);

            // Objects Tab
            var tabObjects = new TabPage("🚪 Objetos") { BackColor = System.Drawing.Color.FromArgb(26, 29, 37), Padding = new Padding(6) };
            var objectsTopPanel = new Panel { Dock = DockStyle.Top, Height = 34 };
            _chkAutoSnapDoors = new CheckBox
            {
                Text = "Auto-Alinhar Portas e Pisos (Exigido pelo MAME)",
                Checked = true,
                AutoSize = true,
                Location = new System.Drawing.Point(4, 6),
                ForeColor = System.Drawing.Color.FromArgb(140, 235, 180)
            };
            _chkAutoSnapDoors.CheckedChanged += (_, _) => _canvas.AutoSnapDoorsAndFloors = _chkAutoSnapDoors.Checked;
            objectsTopPanel.Controls.Add(_chkAutoSnapDoors);

            _lblObjectBrushDesc = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 68,
                Padding = new Padding(4),
                BackColor = System.Drawing.Color.FromArgb(20, 23, 30),
                ForeColor = System.Drawing.Color.FromArgb(165, 225, 245),
                Text = "Selecione uma Porta, Kit BULLET/ARMS ou Armadilha e clique no mapa."
            };

            _objectPalette = new TilePaletteControl
            {
                Dock = DockStyle.Fill,
                CellSize = 72,
                ImageSize = 48,
                ShowLabels = true
            };
            _objectPalette.SelectedIndexChanged += (_, idx) =>
            {
                // The palette index is the index into RtCatalog.Objects, for the same reason as in
                // the enemy palette.
                if (idx >= 0 && idx < RtCatalog.Objects.Count)
                {
                    var entry = RtCatalog.Objects[idx];
                    _canvas.ActiveObjectBrush = entry;
                    SelectToolRadio(_rbToolObject, EditorToolMode.PlaceObject);
                    _lblObjectBrushDesc.Text = $"{entry.Name}\n{entry.Description}";
                }
            };

            tabObjects.Controls.Add(_objectPalette);
            tabObjects.Controls.Add(_lblObjectBrushDesc);
            tabObjects.Controls.Add(objectsTopPanel);

            // Metatiles Tab
            var tabMeta = new TabPage("🧱 Blocos") { BackColor = System.Drawing.Color.FromArgb(26, 29, 37), Padding = new Padding(6) };
            var metaTopPanel = new Panel { Dock = DockStyle.Top, Height = 74 };
            metaTopPanel.Controls.Add(new Label { Text = "Camada de Edição:", Location = new System.Drawing.Point(2, 6), AutoSize = true, ForeColor = System.Drawing.Color.White });
            _cmbBgLayer = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(2, 25),
                Width = 330,
                BackColor = System.Drawing.Color.FromArgb(40, 45, 58),
                ForeColor = System.Drawing.Color.White
            };
            // The combo index is the layer number used by the canvas and by
            // _project.MetatileLibraries.
            _cmbBgLayer.Items.AddRange(new object[] {
                "Camada 0 — Parede / Fundo (rt1_17.f1)",
                "Camada 1 — Meio / Corrimãos (rt1_18.h1)",
                "Camada 2 — Frente & Colisão de Piso (rt3_19.k1)"
            });
            _cmbBgLayer.SelectedIndex = 0;
            // Ignored while the eyedropper sets the layer. Picking layer 2 also turns the
            // collision overlay on if it was off, and that checkbox's own handler then rebuilds
            // the background cache.
            _cmbBgLayer.SelectedIndexChanged += (_, _) =>
            {
                if (_suppressUiEvents) return;
                _canvas.ActiveBgLayer = _cmbBgLayer.SelectedIndex;
                if (_cmbBgLayer.SelectedIndex == 2 && !_chkCollision.Checked) _chkCollision.Checked = true;
                RebuildMetatilePalette();
                SelectToolRadio(_rbToolBgMeta, EditorToolMode.PaintMetatile);
            };
            metaTopPanel.Controls.Add(_cmbBgLayer);

            var btnEditMeta = CreateToolbarButton("✏ Editar / Criar Bloco 32x32 (8x8 Tiles)...", System.Drawing.Color.FromArgb(55, 95, 155), 330);
            btnEditMeta.Location = new System.Drawing.Point(2, 50);
            btnEditMeta.Height = 23;
            // Opens the editor for the block currently selected in the palette; a double-click on
            // a palette cell does the same.
            btnEditMeta.Click += (_, _) => OpenMetatileEditorDialog();
            metaTopPanel.Controls.Add(btnEditMeta);

            var metaInstructions = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 36,
                Padding = new Padding(4),
                BackColor = System.Drawing.Color.FromArgb(20, 23, 30),
                ForeColor = System.Drawing.Color.FromArgb(180, 200, 225),
                Text = "Clique Esq/Arraste no mapa: Pintar | Clique Dir: Conta-Gotas\nDuplo-clique num bloco para editar seus tiles 8x8!"
            };

            _lblMetaCollisionDesc = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 114,
                Padding = new Padding(6),
                Font = new System.Drawing.Font("Segoe UI", 8.3F),
                BackColor = System.Drawing.Color.FromArgb(18, 26, 36),
                ForeColor = System.Drawing.Color.FromArgb(225, 240, 255),
                Visible = false,
                Text = "Cores: VERDE=Frente | AZUL=Atrás | LARANJA=Ambos | ROXO=Pulo\nSelecione um bloco de colisão acima para ver o que ele faz."
            };

            _metatilePalette = new TilePaletteControl
            {
                Dock = DockStyle.Fill,
                CellSize = 48,
                ImageSize = 32,
                ShowLabels = true
            };
            // Indices here are into the selected layer's library. The canvas layer is set again
            // from the combo so that painting always goes into the layer the combo shows,
            // whichever path changed the selection.
            _metatilePalette.SelectedIndexChanged += (_, idx) =>
            {
                if (idx >= 0)
                {
                    _canvas.ActiveBgLayer = _cmbBgLayer.SelectedIndex;
                    _canvas.ActiveMetatileId = idx;
                    UpdateLayer2CollisionDescription(idx);
                    SelectToolRadio(_rbToolBgMeta, EditorToolMode.PaintMetatile);
                }
            };
            _metatilePalette.ItemDoubleClicked += (_, _) => OpenMetatileEditorDialog();

            tabMeta.Controls.Add(_metatilePalette);
            tabMeta.Controls.Add(_lblMetaCollisionDesc);
            tabMeta.Controls.Add(metaInstructions);
            tabMeta.Controls.Add(metaTopPanel);

            // Chunks Tab
            var tabChunks = new TabPage("🖼 Telas") { BackColor = System.Drawing.Color.FromArgb(26, 29, 37), Padding = new Padding(6) };
            var chunksTopPanel = new Panel { Dock = DockStyle.Top, Height = 36 };
            chunksTopPanel.Controls.Add(new Label { Text = "Filtrar:", Location = new System.Drawing.Point(2, 8), AutoSize = true, ForeColor = System.Drawing.Color.White });
            _cmbChunkFilter = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(52, 5),
                Width = 280,
                BackColor = System.Drawing.Color.FromArgb(40, 45, 58),
                ForeColor = System.Drawing.Color.White
            };
            _cmbChunkFilter.Items.Add("Todas as Telas Únicas (Níveis 1-10)");
            for (int l = 1; l <= 10; l++) _cmbChunkFilter.Items.Add($"Apenas Nível {l}");
            _cmbChunkFilter.SelectedIndex = 0;
            // Ignored while suppressed. Any filter change rebuilds the list, and that rebuild
            // resets the chunk brush to the first preset that remains.
            _cmbChunkFilter.SelectedIndexChanged += (_, _) => { if (!_suppressUiEvents) RebuildChunkPalette(); };
            chunksTopPanel.Controls.Add(_cmbChunkFilter);

            var chunkInstructions = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                Padding = new Padding(4),
                BackColor = System.Drawing.Color.FromArgb(20, 23, 30),
                ForeColor = System.Drawing.Color.FromArgb(180, 200, 225),
                Text = "Clique Esq no mapa: Colar Tela 256x256 inteira (3 camadas)\nClique Dir no mapa: Copiar Tela sob o cursor!"
            };

            _chunkPalette = new TilePaletteControl
            {
                Dock = DockStyle.Fill,
                CellSize = 98,
                ImageSize = 82,
                ShowLabels = true
            };
            // The palette index refers to _filteredChunkPresets, not to the full preset list, so
            // it is only meaningful together with the current filter.
            _chunkPalette.SelectedIndexChanged += (_, idx) =>
            {
                if (idx >= 0 && idx < _filteredChunkPresets.Count)
                {
                    _canvas.ActiveChunkBrush = _filteredChunkPresets[idx];
                    SelectToolRadio(_rbToolBgChunk, EditorToolMode.PaintChunk);
                }
            };

            tabChunks.Controls.Add(_chunkPalette);
            tabChunks.Controls.Add(chunkInstructions);
            tabChunks.Controls.Add(chunksTopPanel);

            // Raw Sprites Tab
            var tabSprites = new TabPage("🎨 Sprites") { BackColor = System.Drawing.Color.FromArgb(26, 29, 37), Padding = new Padding(6) };
            var spritesTopPanel = new Panel { Dock = DockStyle.Top, Height = 62 };
            spritesTopPanel.Controls.Add(new Label { Text = "Banco (0..7):", Location = new System.Drawing.Point(2, 8), AutoSize = true, ForeColor = System.Drawing.Color.White });
            // Default palette 2 is applied when the control is created, before the ValueChanged
            // handlers are attached.
            _nudSprBank = CreateDarkNumeric(0, 7, 0, new System.Drawing.Point(84, 5), 54);
            _nudSprBank.ValueChanged += (_, _) => RebuildRawSpriteGallery();
            spritesTopPanel.Controls.Add(_nudSprBank);

            spritesTopPanel.Controls.Add(new Label { Text = "Paleta (0..127):", Location = new System.Drawing.Point(150, 8), AutoSize = true, ForeColor = System.Drawing.Color.White });
            _nudSprPalette = CreateDarkNumeric(0, 127, 2, new System.Drawing.Point(248, 5), 64);
            _nudSprPalette.ValueChanged += (_, _) => RebuildRawSpriteGallery();
            spritesTopPanel.Controls.Add(_nudSprPalette);

            _chkSprFlipX = new CheckBox { Text = "Espelhar X", Location = new System.Drawing.Point(4, 34), AutoSize = true, ForeColor = System.Drawing.Color.White };
            _chkSprFlipX.CheckedChanged += (_, _) => RebuildRawSpriteGallery();
            _chkSprFlipY = new CheckBox { Text = "Espelhar Y", Location = new System.Drawing.Point(112, 34), AutoSize = true, ForeColor = System.Drawing.Color.White };
            _chkSprFlipY.CheckedChanged += (_, _) => RebuildRawSpriteGallery();
            spritesTopPanel.Controls.AddRange(new Control[] { _chkSprFlipX, _chkSprFlipY });

            _rawSpritePalette = new TilePaletteControl
            {
                Dock = DockStyle.Fill,
                CellSize = 52,
                ImageSize = 32,
                ShowLabels = true
            };

            tabSprites.Controls.Add(_rawSpritePalette);
            tabSprites.Controls.Add(spritesTopPanel);

            // Tab order must match the index checks in the handler below and in OnKeyDown.
            _leftTabs.TabPages.AddRange(new[] { tabEnemies, tabObjects, tabMeta, tabChunks, tabSprites });
            // Switching tabs selects the matching tool, so every visible palette is ready to
            // paint; the sprite tab at index 4 keeps whatever tool was active.
            _leftTabs.SelectedIndexChanged += (_, _) =>
            {
                if (_leftTabs.SelectedIndex == 0) SelectToolRadio(_rbToolEnemy, EditorToolMode.PlaceEnemy);
                else if (_leftTabs.SelectedIndex == 1) SelectToolRadio(_rbToolObject, EditorToolMode.PlaceObject);
                else if (_leftTabs.SelectedIndex == 2) SelectToolRadio(_rbToolBgMeta, EditorToolMode.PaintMetatile);
                else if (_leftTabs.SelectedIndex == 3) SelectToolRadio(_rbToolBgChunk, EditorToolMode.PaintChunk);
            };

            panel.Controls.Add(_leftTabs);
            return panel;
        }

        /// <summary>
        /// Builds the preview header, the property panels and the entity list; the list fills
        /// whatever height the two fixed-height sections leave.
        /// </summary>
        private Panel BuildRightInspectorPanel()
        {
            var panel = new Panel
            {
                BackColor = System.Drawing.Color.FromArgb(26, 29, 37),
                Padding = new Padding(6)
            };

            // Top Preview Header
            var topHeader = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = System.Drawing.Color.FromArgb(20, 23, 30), Padding = new Padding(6) };
            _picSelectedPreview = new PictureBox
            {
                Location = new System.Drawing.Point(6, 6),
                Size = new System.Drawing.Size(78, 78),
                BackColor = System.Drawing.Color.FromArgb(30, 34, 44),
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle
            };
            _lblSelectedTitle = new Label
            {
                Location = new System.Drawing.Point(92, 8),
                Size = new System.Drawing.Size(220, 74),
                Font = new System.Drawing.Font("Segoe UI", 9.2F, FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(240, 245, 255),
                Text = "Nenhum item selecionado\n(Propriedades do Nível)"
            };
            topHeader.Controls.Add(_picSelectedPreview);
            topHeader.Controls.Add(_lblSelectedTitle);

            // Property Panels Middle section
            var middleContainer = new Panel { Dock = DockStyle.Top, Height = 328, Padding = new Padding(0, 6, 0, 6) };
            // The level panel starts out visible and the other two hidden, so the inspector shows
            // level properties until something is selected.
            _pnlEnemyProps = BuildEnemyPropsPanel();
            _pnlObjectProps = BuildObjectPropsPanel();
            _pnlLevelProps = BuildLevelPropsPanel();
            middleContainer.Controls.Add(_pnlEnemyProps);
            middleContainer.Controls.Add(_pnlObjectProps);
            middleContainer.Controls.Add(_pnlLevelProps);

            // Entity List
            var listContainer = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 0) };
            var lblListTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = 22,
                Text = "📋 Entidades do Nível (clique p/ localizar):",
                Font = new System.Drawing.Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(175, 205, 245)
            };
            _lstEntities = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.FromArgb(20, 23, 30),
                ForeColor = System.Drawing.Color.FromArgb(220, 228, 240),
                BorderStyle = BorderStyle.FixedSingle,
                IntegralHeight = false
            };
            // Turns a list click into a canvas selection. Rows are looked up through
            // _entityListBacking, and out-of-range indices (including -1) are ignored.
            _lstEntities.SelectedIndexChanged += (_, _) =>
            {
                if (_suppressUiEvents || _currentLevel == null) return;
                int sel = _lstEntities.SelectedIndex;
                if (sel < 0 || sel >= _entityListBacking.Count) return;

                object item = _entityListBacking[sel];
                // Switch to select mode automatically so inspector controls appear!
                SelectToolRadio(_rbToolSelect, EditorToolMode.SelectMoveEntity);

                if (item is RtEnemy enemy)
                {
                    _canvas.SelectedEnemy = enemy;
                    _canvas.SelectedObject = null;
                    // Stored Y is converted with WorldToTopDownY before centring, so list clicks
                    // land on the entity as the canvas draws it.
                    _canvas.CenterOnWorldPoint(enemy.WorldX, _currentLevel.WorldToTopDownY(enemy.WorldY));
                    // Passing true keeps the row the user clicked instead of searching the list
                    // for the entity again.
                    RefreshInspectorFromSelection(true);
                }
                else if (item is RtObject obj)
                {
                    _canvas.SelectedObject = obj;
                    _canvas.SelectedEnemy = null;
                    _canvas.CenterOnWorldPoint(obj.WorldX, _currentLevel.WorldToTopDownY(obj.WorldY));
                    RefreshInspectorFromSelection(true);
                }
            };
            listContainer.Controls.Add(_lstEntities);
            listContainer.Controls.Add(lblListTitle);

            panel.Controls.Add(listContainer);
            panel.Controls.Add(middleContainer);
            panel.Controls.Add(topHeader);

            return panel;
        }

        /// <summary>
        /// Builds the enemy inspector. Almost every field sends its change through
        /// ApplyEnemyInspectorEdits; facing and pose have handlers of their own.
        /// </summary>
        private Panel BuildEnemyPropsPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Visible = false };
            int y = 2;

            AddFieldLabel(panel, "Classe de Inimigo:", 2, y + 3);
            _cmbInsEnemyType = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(122, y),
                Width = 196,
                BackColor = System.Drawing.Color.FromArgb(40, 45, 58),
                ForeColor = System.Drawing.Color.White
            };
            // Item order must match the typeBytes array in ApplyEnemyInspectorEdits and the switch
            // in RefreshInspectorFromSelection, because all three map between combo index and type
            // byte by position.
            _cmbInsEnemyType.Items.AddRange(new object[] {
                "0x04 — Masker (1 HP)", "0x08 — Masker Elite (2 HP)", "0x0C — Ninja (1-4 HP)",
                "0x10 — Maboo (Chefe 25 HP)", "0x20 — Gelzo (Homem-Fera)", "0x24 — Morcego (Shrieker)",
                "0x28 — Homem de Fogo", "0x2C — Pantera Negra"
            });
            _cmbInsEnemyType.SelectedIndexChanged += (_, _) => ApplyEnemyInspectorEdits();
            panel.Controls.Add(_cmbInsEnemyType);
            y += 30;

            AddFieldLabel(panel, "Variante Cor (0-3):", 2, y + 3);
            _nudInsEnemyVariant = CreateDarkNumeric(0, 3, 0, new System.Drawing.Point(122, y), 64);
            _nudInsEnemyVariant.ValueChanged += (_, _) => ApplyEnemyInspectorEdits();
            panel.Controls.Add(_nudInsEnemyVariant);

            _chkInsEnemyLeft = new CheckBox { Text = "Olhar Esquerda", Location = new System.Drawing.Point(198, y + 2), AutoSize = true, ForeColor = System.Drawing.Color.White };
            // Writes FacingLeft, then reads InitState back into the raw field under suppression,
            // so any change the setter makes to InitState shows up there without running
            // ApplyEnemyInspectorEdits and pushing a second snapshot.
            _chkInsEnemyLeft.CheckedChanged += (_, _) =>
            {
                if (_suppressUiEvents || _canvas.SelectedEnemy == null) return;
                PushUndoSnapshot();
                _canvas.SelectedEnemy.FacingLeft = _chkInsEnemyLeft.Checked;
                _suppressUiEvents = true;
                _nudInsEnemyStateRaw.Value = _canvas.SelectedEnemy.InitState;
                _suppressUiEvents = false;
                OnLevelDataChanged(); RefreshInspectorFromSelection();
            };
            panel.Controls.Add(_chkInsEnemyLeft);
            y += 30;

            AddFieldLabel(panel, "Pose / Ação:", 2, y + 3);
            _cmbInsEnemyPose = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(122, y),
                Width = 196,
                BackColor = System.Drawing.Color.FromArgb(40, 45, 58),
                ForeColor = System.Drawing.Color.White
            };
            // The catalog poses come first and one extra item is added last for raw values; its
            // index equals RtCatalog.EnemyPoses.Count, which the inspector selects when no pose
            // byte matches.
            foreach (var p in RtCatalog.EnemyPoses) _cmbInsEnemyPose.Items.Add(p.Label);
            _cmbInsEnemyPose.Items.Add("Personalizado (Byte Bruto)");
            _cmbInsEnemyPose.SelectedIndexChanged += (_, _) =>
            {
                if (_suppressUiEvents || _canvas.SelectedEnemy == null) return;
                // Choosing a known pose only writes the raw state field; that write runs
                // ApplyEnemyInspectorEdits, so undo and the model update happen there. The custom
                // item changes nothing.
                if (_cmbInsEnemyPose.SelectedIndex >= 0 && _cmbInsEnemyPose.SelectedIndex < RtCatalog.EnemyPoses.Count)
                {
                    _nudInsEnemyStateRaw.Value = RtCatalog.EnemyPoses[_cmbInsEnemyPose.SelectedIndex].Byte;
                }
            };
            panel.Controls.Add(_cmbInsEnemyPose);
            y += 30;

            AddFieldLabel(panel, "Estado Bruto (Hex):", 2, y + 3);
            // Shown in hexadecimal with a range of 0 to 255, matching the byte it is cast to in
            // ApplyEnemyInspectorEdits.
            _nudInsEnemyStateRaw = CreateDarkNumeric(0, 255, 0x06, new System.Drawing.Point(122, y), 72, true);
            _nudInsEnemyStateRaw.ValueChanged += (_, _) => ApplyEnemyInspectorEdits();
            panel.Controls.Add(_nudInsEnemyStateRaw);
            y += 30;

            AddFieldLabel(panel, "Posição X / Y:", 2, y + 3);
            // Fixed maxima here are temporary; RefreshInspectorFromSelection lowers them to the
            // bound level's pixel width and height minus one.
            _nudInsEnemyX = CreateDarkNumeric(0, 16383, 0, new System.Drawing.Point(122, y), 92, false);
            _nudInsEnemyY = CreateDarkNumeric(0, 4095, 0, new System.Drawing.Point(222, y), 96, false);
            _nudInsEnemyX.ValueChanged += (_, _) => ApplyEnemyInspectorEdits();
            _nudInsEnemyY.ValueChanged += (_, _) => ApplyEnemyInspectorEdits();
            panel.Controls.Add(_nudInsEnemyX);
            panel.Controls.Add(_nudInsEnemyY);
            y += 30;

            AddFieldLabel(panel, "Plano do Piso:", 2, y + 3);
            _cmbInsEnemyPlane = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(122, y),
                Width = 196,
                BackColor = System.Drawing.Color.FromArgb(40, 45, 58),
                ForeColor = System.Drawing.Color.White
            };
            _cmbInsEnemyPlane.Items.AddRange(new object[] { "0x80 — Piso Inferior / Principal", "0x40 — Piso Superior (Passarela)", "0xC0 — Plano Especial" });
            _cmbInsEnemyPlane.SelectedIndexChanged += (_, _) => ApplyEnemyInspectorEdits();
            panel.Controls.Add(_cmbInsEnemyPlane);
            y += 30;

            AddFieldLabel(panel, "IA Param2 / Param3:", 2, y + 3);
            _nudInsEnemyParam2 = CreateDarkNumeric(0, 255, 0, new System.Drawing.Point(122, y), 92, true);
            _nudInsEnemyParam3 = CreateDarkNumeric(0, 255, 0, new System.Drawing.Point(222, y), 96, true);
            // Only the Param2 box passes true, so its raw byte is what gets written; every other
            // field writes ColorVariant instead of Param2.
            _nudInsEnemyParam2.ValueChanged += (_, _) => ApplyEnemyInspectorEdits(fromRawParam2: true);
            _nudInsEnemyParam3.ValueChanged += (_, _) => ApplyEnemyInspectorEdits();
            panel.Controls.Add(_nudInsEnemyParam2);
            panel.Controls.Add(_nudInsEnemyParam3);
            y += 34;

            // Action Buttons
            var btnSnapFloor = CreateToolbarButton("🧲 Alinhar ao Piso", System.Drawing.Color.FromArgb(45, 105, 150), 152);
            btnSnapFloor.Location = new System.Drawing.Point(2, y);
            // Asks the canvas for a floor Y and plane at the enemy's position and writes both,
            // after pushing a snapshot so the move can be undone.
            btnSnapFloor.Click += (_, _) =>
            {
                if (_canvas.SelectedEnemy == null) return;
                PushUndoSnapshot();
                var (snapY, snapPlane) = _canvas.SnapEnemyFloorAndPlane(_canvas.SelectedEnemy.WorldX, _canvas.SelectedEnemy.WorldY);
                _canvas.SelectedEnemy.WorldY = snapY;
                _canvas.SelectedEnemy.FloorPlane = snapPlane;
                OnLevelDataChanged(); RefreshInspectorFromSelection();
            };
            var btnClonarEnt = CreateToolbarButton("Duplicar", System.Drawing.Color.FromArgb(55, 85, 125), 76);
            btnClonarEnt.Location = new System.Drawing.Point(160, y);
            btnClonarEnt.Click += (_, _) => _canvas.DuplicateSelectedEntity();
            var btnDeleteEnt = CreateToolbarButton("Excluir", System.Drawing.Color.FromArgb(145, 48, 52), 78);
            btnDeleteEnt.Location = new System.Drawing.Point(240, y);
            btnDeleteEnt.Click += (_, _) => _canvas.DeleteSelectedEntity();

            panel.Controls.AddRange(new Control[] { btnSnapFloor, btnClonarEnt, btnDeleteEnt });
            return panel;
        }

        /// <summary>
        /// Builds the object inspector. Most fields feed ApplyObjectInspectorEdits directly; the
        /// reward and upper-bit controls go through the raw subtype field.
        /// </summary>
        private Panel BuildObjectPropsPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Visible = false };
            int y = 2;

            AddFieldLabel(panel, "Tipo de Objeto:", 2, y + 3);
            _cmbInsObjType = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(122, y),
                Width = 196,
                BackColor = System.Drawing.Color.FromArgb(40, 45, 58),
                ForeColor = System.Drawing.Color.White
            };
            // Same ordering rule as the enemy types: this list, the typeBytes array in
            // ApplyObjectInspectorEdits and the switch in RefreshInspectorFromSelection must stay
            // aligned.
            _cmbInsObjType.Items.AddRange(new object[] {
                "0x40 — Porta Madeira (Nív 1,6)", "0x41 — Porta Metal (Nív 2,5,7,9,10)", "0x42 — Porta Caverna (Nív 3,4,8)", "0x43 — Porta Fundo / Spawner",
                "0x48 — Ventilador de Teto", "0x49 — Placa [BULLET ->]", "0x4A — Placa [ARMS ->]", "0x4C — Torreta de Laser A", "0x4D — Torreta de Laser B", "0x50 — Leila Capturada (Nív 10)"
            });
            _cmbInsObjType.SelectedIndexChanged += (_, _) => ApplyObjectInspectorEdits();
            panel.Controls.Add(_cmbInsObjType);
            y += 30;

            AddFieldLabel(panel, "Item da Porta:", 2, y + 3);
            _cmbInsDoorReward = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(122, y),
                Width = 196,
                BackColor = System.Drawing.Color.FromArgb(40, 45, 58),
                ForeColor = System.Drawing.Color.White
            };
            foreach (var rw in RtCatalog.DoorRewardModes) _cmbInsDoorReward.Items.Add(rw.Label);
            // Only acts for doors. It keeps every subtype bit outside 0x38 and puts the chosen
            // mode's byte into those bits.
            _cmbInsDoorReward.SelectedIndexChanged += (_, _) =>
            {
                if (_suppressUiEvents || _canvas.SelectedObject == null || !_canvas.SelectedObject.IsDoor) return;
                int ridx = _cmbInsDoorReward.SelectedIndex;
                if (ridx >= 0 && ridx < RtCatalog.DoorRewardModes.Count)
                {
                    byte rewBits = RtCatalog.DoorRewardModes[ridx].Byte;
                    // Example: subtype 0x2C with a reward byte of 0x08 gives (0x2C & ~0x38) =
                    // 0x04, then 0x04 | 0x08 = 0x0C.
                    byte newSub = (byte)((_canvas.SelectedObject.Subtype & ~0x38) | rewBits);
                    _nudInsObjSubRaw.Value = newSub;
                }
            };
            panel.Controls.Add(_cmbInsDoorReward);
            y += 30;

            _chkInsDoorUpperBit = new CheckBox
            {
                Text = "Porta em Passarela Superior (Offset 0x04)",
                Location = new System.Drawing.Point(12, y + 2),
                AutoSize = true,
                ForeColor = System.Drawing.Color.FromArgb(165, 225, 250)
            };
            // Sets or clears bit 0x04 of the subtype and moves the plane combo to match, under
            // suppression so that only the following raw subtype write runs
            // ApplyObjectInspectorEdits, which then reads both values in one pass.
            _chkInsDoorUpperBit.CheckedChanged += (_, _) =>
            {
                if (_suppressUiEvents || _canvas.SelectedObject == null) return;
                byte newSub = _chkInsDoorUpperBit.Checked ? (byte)(_canvas.SelectedObject.Subtype | 0x04) : (byte)(_canvas.SelectedObject.Subtype & ~0x04);
                _suppressUiEvents = true;
                _cmbInsObjPlane.SelectedIndex = _chkInsDoorUpperBit.Checked ? 1 : 0;
                _suppressUiEvents = false;
                _nudInsObjSubRaw.Value = newSub;
            };
            panel.Controls.Add(_chkInsDoorUpperBit);
            y += 28;

            AddFieldLabel(panel, "Subtipo Bruto (Hex):", 2, y + 3);
            // Hexadecimal display over 0 to 255; RefreshInspectorFromSelection writes the object's
            // subtype here under suppression.
            _nudInsObjSubRaw = CreateDarkNumeric(0, 255, 0, new System.Drawing.Point(122, y), 84, true);
            _nudInsObjSubRaw.ValueChanged += (_, _) => ApplyObjectInspectorEdits();
            panel.Controls.Add(_nudInsObjSubRaw);
            y += 30;

            AddFieldLabel(panel, "Plano do Piso:", 2, y + 3);
            _cmbInsObjPlane = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(122, y),
                Width = 196,
                BackColor = System.Drawing.Color.FromArgb(40, 45, 58),
                ForeColor = System.Drawing.Color.White
            };
            // Index 1 stands for plane byte 0x40 and index 0 for 0x80, both here and in
            // ApplyObjectInspectorEdits; any other stored plane is shown as index 0.
            _cmbInsObjPlane.Items.AddRange(new object[] { "0x80 — Piso Inferior / Principal", "0x40 — Piso Superior (Passarela)" });
            _cmbInsObjPlane.SelectedIndexChanged += (_, _) => ApplyObjectInspectorEdits();
            panel.Controls.Add(_cmbInsObjPlane);
            y += 30;

            AddFieldLabel(panel, "Posição X / Y:", 2, y + 3);
            _nudInsObjX = CreateDarkNumeric(0, 16383, 0, new System.Drawing.Point(122, y), 92, false);
            _nudInsObjY = CreateDarkNumeric(0, 4095, 0, new System.Drawing.Point(222, y), 96, false);
            _nudInsObjX.ValueChanged += (_, _) => ApplyObjectInspectorEdits();
            _nudInsObjY.ValueChanged += (_, _) => ApplyObjectInspectorEdits();
            panel.Controls.Add(_nudInsObjX);
            panel.Controls.Add(_nudInsObjY);
            y += 36;

            // Action Buttons
            var btnSnapDoor = CreateToolbarButton("🧲 Ajustar Y Porta", System.Drawing.Color.FromArgb(45, 105, 150), 152);
            btnSnapDoor.Location = new System.Drawing.Point(2, y);
            // Moves X to the nearest 16-pixel column and Y to the last pixel of a 32-pixel row
            // inside the object's current 256-pixel screen, after pushing a snapshot.
            btnSnapDoor.Click += (_, _) =>
            {
                if (_canvas.SelectedObject == null || _currentLevel == null) return;
                PushUndoSnapshot();
                // Snap to 16px column grid and aligned door base floor limit
                var obj = _canvas.SelectedObject;
                // Adding 8 before masking the low four bits rounds to the nearest multiple of 16:
                // 100 becomes 96, and 105 becomes 112.
                obj.WorldX = (obj.WorldX + 8) & ~0x0F;
                // The screen row comes from the high bits and is clamped to the level's height;
                // the row within the screen is clamped to 1 through 8. Y = 600 gives screen 2 and
                // (88+16)/32 = 3, so the new Y is 512 + 95 = 607.
                int chunkY = Math.Clamp(obj.WorldY >> 8, 0, _currentLevel.HeightChunks - 1);
                int row = Math.Clamp(((obj.WorldY & 0xFF) + 16) / 32, 1, 8);
                obj.WorldY = chunkY * 256 + (row * 32 - 1);
                OnLevelDataChanged(); RefreshInspectorFromSelection();
            };
            var btnDupObj = CreateToolbarButton("Duplicar", System.Drawing.Color.FromArgb(55, 85, 125), 76);
            btnDupObj.Location = new System.Drawing.Point(160, y);
            btnDupObj.Click += (_, _) => _canvas.DuplicateSelectedEntity();
            var btnDelObj = CreateToolbarButton("Excluir", System.Drawing.Color.FromArgb(145, 48, 52), 78);
            btnDelObj.Location = new System.Drawing.Point(240, y);
            btnDelObj.Click += (_, _) => _canvas.DeleteSelectedEntity();

            panel.Controls.AddRange(new Control[] { btnSnapDoor, btnDupObj, btnDelObj });
            return panel;
        }

        /// <summary>
        /// Builds the level header editor: tile bank, start, checkpoint and end screens, and the
        /// difficulty sync flag.
        /// </summary>
        private Panel BuildLevelPropsPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Visible = true };
            int y = 2;

            _lblLvlDimensions = new Label
            {
                Location = new System.Drawing.Point(4, y),
                Size = new System.Drawing.Size(310, 38),
                ForeColor = System.Drawing.Color.FromArgb(165, 215, 255),
                Text = "Carregue a ROM rthunder.zip (Rev 3) para editar os Níveis 1 ao 10."
            };
            panel.Controls.Add(_lblLvlDimensions);
            y += 42;

            AddFieldLabel(panel, "Banco de Tiles:", 2, y + 3);
            _cmbLvlTileBank = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(122, y),
                Width = 196,
                BackColor = System.Drawing.Color.FromArgb(40, 45, 58),
                ForeColor = System.Drawing.Color.White
            };
            // Index 0 writes TileBank 0 and index 1 writes 1; on display any non-zero bank selects
            // index 1.
            _cmbLvlTileBank.Items.AddRange(new object[] { "Banco 0 — Base / Fortaleza", "Banco 1 — Caverna / Vulcão" });
            // A bank change alters every rendered tile, so the background cache, minimap and
            // metatile thumbnails are all rebuilt after the snapshot is pushed.
            _cmbLvlTileBank.SelectedIndexChanged += (_, _) =>
            {
                if (_suppressUiEvents || _currentLevel == null) return;
                PushUndoSnapshot();
                _currentLevel.TileBank = (byte)_cmbLvlTileBank.SelectedIndex;
                _canvas.RebuildFullBackgroundCache();
                _minimap.SetLevelAndBackground(_currentLevel, _canvas.CachedBackground!);
                RebuildMetatilePalette();
                OnLevelDataChanged();
            };
            panel.Controls.Add(_cmbLvlTileBank);
            y += 32;

            AddFieldLabel(panel, "Tela Inicial (X, Y):", 2, y + 3);
            // Screen coordinates rather than pixels. The maxima of 31 and 7 are replaced by the
            // level's width and height in screens when the level panel is refreshed.
            _nudLvlStartX = CreateDarkNumeric(0, 31, 0, new System.Drawing.Point(140, y), 82);
            _nudLvlStartY = CreateDarkNumeric(0, 7, 0, new System.Drawing.Point(232, y), 86);
            _nudLvlStartX.ValueChanged += (_, _) => ApplyLevelHeaderEdits();
            _nudLvlStartY.ValueChanged += (_, _) => ApplyLevelHeaderEdits();
            panel.Controls.Add(_nudLvlStartX);
            panel.Controls.Add(_nudLvlStartY);
            y += 30;

            AddFieldLabel(panel, "Checkpoint (X, Y):", 2, y + 3);
            _nudLvlCheckX = CreateDarkNumeric(0, 31, 0, new System.Drawing.Point(140, y), 82);
            _nudLvlCheckY = CreateDarkNumeric(0, 7, 0, new System.Drawing.Point(232, y), 86);
            _nudLvlCheckX.ValueChanged += (_, _) => ApplyLevelHeaderEdits();
            _nudLvlCheckY.ValueChanged += (_, _) => ApplyLevelHeaderEdits();
            panel.Controls.Add(_nudLvlCheckX);
            panel.Controls.Add(_nudLvlCheckY);
            y += 30;

            AddFieldLabel(panel, "Fim / Boss (X, Y):", 2, y + 3);
            _nudLvlEndX = CreateDarkNumeric(0, 31, 0, new System.Drawing.Point(140, y), 82);
            _nudLvlEndY = CreateDarkNumeric(0, 7, 0, new System.Drawing.Point(232, y), 86);
            _nudLvlEndX.ValueChanged += (_, _) => ApplyLevelHeaderEdits();
            _nudLvlEndY.ValueChanged += (_, _) => ApplyLevelHeaderEdits();
            panel.Controls.Add(_nudLvlEndX);
            panel.Controls.Add(_nudLvlEndY);
            y += 34;

            _chkSyncDifficulties = new CheckBox
            {
                Text = "Aplicar Inimigos em Normal + Easy",
                Checked = true,
                Location = new System.Drawing.Point(4, y),
                AutoSize = true,
                ForeColor = System.Drawing.Color.FromArgb(170, 235, 190)
            };
            // Only sets the flag on the loaded project, so it changes nothing until a project
            // exists.
            _chkSyncDifficulties.CheckedChanged += (_, _) => { if (_project != null) _project.SyncEnemiesToBothDifficulties = _chkSyncDifficulties.Checked; };
            panel.Controls.Add(_chkSyncDifficulties);

            return panel;
        }

        /// <summary>
        /// The capacity label springs, so it takes all remaining width and its text stays
        /// right-aligned.
        /// </summary>
        private StatusStrip BuildStatusStrip()
        {
            var strip = new StatusStrip { BackColor = System.Drawing.Color.FromArgb(18, 21, 27), ForeColor = System.Drawing.Color.FromArgb(210, 220, 235), SizingGrip = false };
            _stsRomStatus = new ToolStripStatusLabel("⚠ Nenhuma ROM carregada — Exige Rolling Thunder (Rev 3)") { ForeColor = System.Drawing.Color.FromArgb(255, 205, 95) };
            _stsCursor = new ToolStripStatusLabel("Cursor: —") { BorderSides = ToolStripStatusLabelBorderSides.Left };
            _stsCapacity = new ToolStripStatusLabel("Memória ROM: —") { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleRight };
            strip.Items.AddRange(new ToolStripItem[] { _stsRomStatus, _stsCursor, _stsCapacity });
            return strip;
        }

        // ------------------------------------------------------------------
        // Loading
        // ------------------------------------------------------------------

        private void OpenRomDialog()
        {
            // Opens a zip file; the chosen path goes to TryLoadRomFromPath, which reports errors
            // itself.
            using var ofd = new OpenFileDialog
            {
                Title = "Carregar ROM Rolling Thunder (MAME — Exige Rev 3: rthunder.zip)",
                Filter = "MAME ROMs ZIP (*.zip)|*.zip|Todos os arquivos (*.*)|*.*",
                FileName = "rthunder.zip"
            };
            // A fixed folder, when present on disk, becomes the dialog's starting directory.
            if (Directory.Exists(@"C:\GEMINI_TESTE_AQUI")) ofd.InitialDirectory = @"C:\GEMINI_TESTE_AQUI";
            if (ofd.ShowDialog(this) == DialogResult.OK) TryLoadRomFromPath(ofd.FileName);
        }

        private void OpenRomFolderDialog()
        {
            // A folder of extracted files takes the same load path as a zip; when such a project
            // is saved later, SaveRom asks for a zip path.
            using var fbd = new FolderBrowserDialog { Description = "Selecione uma pasta contendo os 28 arquivos extraídos da ROM Rolling Thunder (Rev 3)" };
            if (Directory.Exists(@"C:\GEMINI_TESTE_AQUI")) fbd.SelectedPath = @"C:\GEMINI_TESTE_AQUI";
            if (fbd.ShowDialog(this) == DialogResult.OK) TryLoadRomFromPath(fbd.SelectedPath);
        }

        /// <summary>
        /// Validates the set, builds a new project, resets undo history and palettes, and shows
        /// level 1. Returns false after showing a message on validation failure or on any
        /// exception, in which case the previous project, if any, stays loaded.
        /// </summary>
        public bool TryLoadRomFromPath(string path)
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                var loadRes = RomValidator.LoadAndValidateRev3(path);
                if (!loadRes.Success)
                {
                    MessageBox.Show(this, loadRes.ErrorMessage, "RTEditor — ROM Incompatível (Exige Rolling Thunder Rev 3)", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                // _project is replaced only after validation succeeds, so a rejected file leaves
                // the current project untouched.
                _project = LevelSerializer.LoadProject(loadRes);
                _project.SyncEnemiesToBothDifficulties = _chkSyncDifficulties.Checked;
                _hasUnsavedChanges = false;
                // Snapshots from the previous project would restore foreign data, so all twenty
                // stacks are emptied.
                foreach (var st in _undoStacks) st.Clear();
                foreach (var st in _redoStacks) st.Clear();

                // Palettes are built before the level switch, so SwitchToLevel finds the brushes
                // already set.
                PopulateAllAssetPalettes();

                // Setting index 0 when it is already 0 raises no event, so the combo is updated
                // under suppression and SwitchToLevel is called explicitly to make sure level 1 is
                // always bound.
                _suppressUiEvents = true;
                _cmbLevels.SelectedIndex = 0;
                _suppressUiEvents = false;
                SwitchToLevel(0);

                _stsRomStatus.Text = "✔ " + loadRes.StatusTitle;
                // Green marks a set that the validator reports as an untouched original, blue
                // marks any other accepted set.
                _stsRomStatus.ForeColor = loadRes.IsCleanOriginalRev3 ? System.Drawing.Color.FromArgb(115, 240, 155) : System.Drawing.Color.FromArgb(130, 215, 255);
                UpdateWindowTitle();
                UpdateCapacityStatus();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Erro ao interpretar dados de nível da ROM:\n" + ex.Message, "RTEditor — Erro de Leitura", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally { Cursor = Cursors.Default; }
        }

        // ------------------------------------------------------------------
        // Palettes & Pages Population
        // ------------------------------------------------------------------

        private void PopulateAllAssetPalettes()
        {
            // Renders every palette from the project's graphics. Enemy and object items follow
            // catalog order, so palette indices equal catalog indices.
            if (_project == null) return;

            // 1. Enemies
            var enemyItems = new List<PaletteGridItem>(RtCatalog.Enemies.Count);
            for (int i = 0; i < RtCatalog.Enemies.Count; i++)
            {
                var entry = RtCatalog.Enemies[i];
                // Each icon is drawn with the entry's default state and Param2, which is how it
                // first looks when placed.
                Bitmap icon = _project.Gfx.RenderEnemySpriteIcon(entry.Type, entry.DefaultInitState, entry.DefaultParam2, 48, 48);
                // The cell label is the name up to the first '(' with spaces trimmed, so "Name
                // (note)" becomes "Name"; the full name stays in the tooltip.
                enemyItems.Add(new PaletteGridItem
                {
                    Index = i,
                    Image = icon,
                    Label = entry.Name.Split('(')[0].Trim(),
                    Tooltip = $"{entry.Name} ({entry.HitPoints} HP)\n{entry.Description}"
                });
            }
            _enemyPalette.SetItems(enemyItems, true);
            // The first catalog entries become the starting brushes, so placement works before the
            // user picks anything.
            _canvas.ActiveEnemyBrush = RtCatalog.Enemies[0];

            // 2. Objects
            var objItems = new List<PaletteGridItem>(RtCatalog.Objects.Count);
            for (int i = 0; i < RtCatalog.Objects.Count; i++)
            {
                var entry = RtCatalog.Objects[i];
                Bitmap icon = _project.Gfx.RenderObjectSpriteIcon(entry.Type, 48, 48);

                // Entries that place a sign as well get a small sign sprite drawn over the lower
                // left of the door icon; the temporary sign bitmap and the Graphics object are
                // disposed when the block ends.
                if (entry.AlsoPlaceSign && entry.SignType != 0)
                {
                    using var signBmp = _project.Gfx.RenderObjectSpriteIcon(entry.SignType, 28, 28);
                    using var g = Graphics.FromImage(icon);
                    g.DrawImage(signBmp, 0, 20, 26, 26);
                }

                // Besides cutting at '(' the label shortens "Kit Porta " to "Kit ", so "Kit Porta
                // A (x)" becomes "Kit A".
                objItems.Add(new PaletteGridItem
                {
                    Index = i,
                    Image = icon,
                    Label = entry.Name.Replace("Kit Porta ", "Kit ").Split('(')[0].Trim(),
                    Tooltip = entry.Name + "\n" + entry.Description
                });
            }
            _objectPalette.SetItems(objItems, true);
            _canvas.ActiveObjectBrush = RtCatalog.Objects[0];

            // 3. Metatiles & Chunks
            RebuildMetatilePalette();
            // Rebuilding the chunk palette also resets the chunk brush to the first preset.
            RebuildChunkPalette();
            RebuildRawSpriteGallery();
        }

        /// <summary>
        /// Rebuilds thumbnails for the selected layer's library. Layer 2 tooltips describe
        /// collision; other layers show the offset the block was read from.
        /// </summary>
        private void RebuildMetatilePalette()
        {
            if (_project == null) return;
            // Clamping turns an index of -1 (nothing selected) into layer 0.
            int layer = Math.Clamp(_cmbBgLayer.SelectedIndex, 0, 2);
            // Thumbnails depend on the tile bank, so they are drawn with the bound level's bank,
            // or bank 0 before any level is bound.
            int tileBank = _currentLevel?.TileBank ?? 0;

            var lib = _project.MetatileLibraries[layer];
            _lblMetaCollisionDesc.Visible = layer == 2;
            var items = new List<PaletteGridItem>(lib.Count);

            for (int i = 0; i < lib.Count; i++)
            {
                var meta = lib[i];
                Bitmap thumb = _project.Gfx.RenderMetatileThumbnail(meta, tileBank, true);
                string tooltip;

                if (layer == 2)
                {
                    var (collisionName, explanation) = _project.Gfx.DescribeLayer2MetatileCollision(meta);
                    tooltip = $"Bloco #{i:D3} [{collisionName}]\nEssa colisão faz: {explanation}\n(Duplo-clique para editar os tiles 8x8)";
                }
                else
                {
                    tooltip = $"Metatile #{i:D3} (Camada {layer}, Offset ROM 0x{meta.OriginalRomOffset:X4})\nDuplo-clique para editar os tiles 8x8.";
                }

                items.Add(new PaletteGridItem
                {
                    Index = i,
                    Image = thumb,
                    Label = $"#{i:D3}",
                    Tooltip = tooltip
                });
            }
            _metatilePalette.SetItems(items, true);
            // Keeps the canvas's active block selected when it exists in this library; after
            // switching to a shorter library the palette keeps whatever selection SetItems left.
            if (_canvas.ActiveMetatileId < lib.Count) _metatilePalette.SelectedIndex = _canvas.ActiveMetatileId;
            // Keeps the collision panel in step with whatever ended up selected, including no
            // selection.
            UpdateLayer2CollisionDescription(_metatilePalette.SelectedIndex);
        }

        /// <summary>
        /// Shows the collision panel only on layer 2. An out-of-range index, including -1, shows
        /// the colour key with a prompt instead of a block description.
        /// </summary>
        private void UpdateLayer2CollisionDescription(int metatileIndex)
        {
            if (_project == null) return;
            int layer = Math.Clamp(_cmbBgLayer.SelectedIndex, 0, 2);
            _lblMetaCollisionDesc.Visible = layer == 2;
            if (layer != 2) return;

            var lib = _project.MetatileLibraries[2];
            if (metatileIndex < 0 || metatileIndex >= lib.Count)
            {
                _lblMetaCollisionDesc.Text = "Cores: VERDE=Frente | AZUL=Atrás | LARANJA=Ambos | ROXO=Pulo\nSelecione um bloco de colisão acima para ver o que ele faz.";
                return;
            }

            var (shortName, longDesc) = _project.Gfx.DescribeLayer2MetatileCollision(lib[metatileIndex]);
            _lblMetaCollisionDesc.Text = $"Cores: VERDE=Frente | AZUL=Atrás | LARANJA=Ambos | ROXO=Pulo\nBloco #{metatileIndex:D3} [{shortName}]\nEssa colisão faz: {longDesc}";
        }

        /// <summary>
        /// Recomputes _filteredChunkPresets from the filter and rebuilds the thumbnails. Palette
        /// indices then refer to this list, which is rebuilt every time.
        /// </summary>
        private void RebuildChunkPalette()
        {
            if (_project == null) return;
            int filterLvl = _cmbChunkFilter.SelectedIndex; // 0=All, 1..10

            // ToList makes a separate list in both branches, so later inserts into ChunkPresets
            // only show up after the next rebuild.
            _filteredChunkPresets = filterLvl == 0
                ? _project.ChunkPresets.ToList()
                : _project.ChunkPresets.Where(p => p.SourceLevel == filterLvl).ToList();

            var chunkItems = new List<PaletteGridItem>(_filteredChunkPresets.Count);
            for (int i = 0; i < _filteredChunkPresets.Count; i++)
            {
                var p = _filteredChunkPresets[i];
                Bitmap thumb = _project.Gfx.RenderChunkPresetThumbnail(p, _project.MetatileLibraries, 84);
                chunkItems.Add(new PaletteGridItem
                {
                    Index = i,
                    Image = thumb,
                    Label = $"L{p.SourceLevel} ({p.SourceChunkX},{p.SourceChunkY})",
                    Tooltip = p.Name
                });
            }
            _chunkPalette.SetItems(chunkItems, true);
            // With an empty filtered list the brush keeps its previous preset.
            if (_filteredChunkPresets.Count > 0) _canvas.ActiveChunkBrush = _filteredChunkPresets[0];
        }

        /// <summary>
        /// Renders 128 sprites of one bank with the chosen palette and flips; only the sprite
        /// gallery shows them.
        /// </summary>
        private void RebuildRawSpriteGallery()
        {
            if (_project == null) return;
            int bank = (int)_nudSprBank.Value;
            int pal = (int)_nudSprPalette.Value;
            bool flipX = _chkSprFlipX.Checked;
            bool flipY = _chkSprFlipY.Checked;

            var items = new List<PaletteGridItem>(128);
            for (int t = 0; t < 128; t++)
            {
                // The global sprite number is bank * 128 + tile, so bank 3, tile 0x10 is sprite
                // 400.
                int idx = bank * 128 + t;
                Bitmap thumb = _project.Gfx.RenderRawHardwareSprite(idx, pal, flipX, flipY);
                items.Add(new PaletteGridItem
                {
                    Index = t,
                    Image = thumb,
                    Label = $"{bank}:{t:X2}",
                    Tooltip = $"Sprite Global #{idx} (Banco {bank}, Tile 0x{t:X2}, Paleta 0x{pal:X2})"
                });
            }
            _rawSpritePalette.SetItems(items, true);
        }

        // ------------------------------------------------------------------
        // Level Context & Switching
        // ------------------------------------------------------------------

        private void SwitchToLevel(int levelZeroBased)
        {
            // Out-of-range indices are ignored, so a level count below ten simply leaves the
            // higher combo entries inert.
            if (_project == null || levelZeroBased < 0 || levelZeroBased >= _project.Levels.Count) return;

            // -1 when no level is bound yet, so the first switch differs from any real bank and
            // always rebuilds the metatile palette.
            int oldTileBank = _currentLevel?.TileBank ?? -1;
            _currentLevel = _project.Levels[levelZeroBased];

            // BindLevel comes first because the minimap then takes the canvas's cached background.
            _canvas.BindLevel(_project, _currentLevel);
            _minimap.SetLevelAndBackground(_currentLevel, _canvas.CachedBackground!);

            // Metatile thumbnails depend only on the tile bank, so they are redrawn only when it
            // changes.
            if (_currentLevel.TileBank != oldTileBank)
                RebuildMetatilePalette();

            RefreshEntityListBox();
            RefreshInspectorFromSelection();
        }

        /// <summary>
        /// Opens the 8x8 tile editor for the selected block of the current layer. On OK it either
        /// appends a copy to the library or replaces the block's bytes in place, after pushing an
        /// undo snapshot.
        /// </summary>
        private void OpenMetatileEditorDialog()
        {
            if (_project == null || _currentLevel == null) return;
            int layer = Math.Clamp(_cmbBgLayer.SelectedIndex, 0, 2);
            var lib = _project.MetatileLibraries[layer];
            // Clamping picks block 0 when nothing is selected. The empty-library check comes
            // after, and returns before lib[selIdx] would be read.
            int selIdx = Math.Clamp(_metatilePalette.SelectedIndex, 0, Math.Max(0, lib.Count - 1));
            if (lib.Count == 0) return;

            using var dlg = new MetatileEditorDialog(_project.Gfx, lib[selIdx], _currentLevel.TileBank);
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                // Metatile libraries belong to the project, but the snapshot is taken from the
                // current level, which is where PerformUndo restores from.
                PushUndoSnapshot();
                if (dlg.CreateAsNewCopy)
                {
                    var newMeta = dlg.ResultMetatile;
                    // The ID is the old library count, so the new block is the last element and
                    // its palette index equals its ID.
                    newMeta.Id = lib.Count;
                    // The new block is given the marker offset 0xFFFF in place of the offset it
                    // was read from; the layer 0 and 1 tooltips display this value.
                    newMeta.OriginalRomOffset = 0xFFFF;
                    lib.Add(newMeta);
                    _canvas.ActiveMetatileId = newMeta.Id;
                    RebuildMetatilePalette();
                    _metatilePalette.SelectedIndex = newMeta.Id;
                }
                else
                {
                    // Only the bytes are copied into the existing block, so everything that refers
                    // to it sees the change; that is why the background cache and minimap are
                    // rebuilt in this branch and not in the other.
                    lib[selIdx].RawBytes = dlg.ResultMetatile.RawBytes;
                    RebuildMetatilePalette();
                    _metatilePalette.SelectedIndex = selIdx;
                    _canvas.RebuildFullBackgroundCache();
                    _minimap.SetLevelAndBackground(_currentLevel, _canvas.CachedBackground!);
                }
                OnLevelDataChanged();
            }
        }

        // ------------------------------------------------------------------
        // Inspector & Entities Syncs
        // ------------------------------------------------------------------

        private void RefreshInspectorFromSelection(bool preserveListSelection = false)
        {
            // Copies the selection, or the level header when nothing is selected, into the
            // inspector controls. Everything runs under suppression, so these writes never reach
            // the Apply methods.
            if (_project == null || _currentLevel == null) return;
            _suppressUiEvents = true;
            try
            {
                // The previous preview bitmap is disposed before the new one is set, because every
                // refresh renders a new image.
                _picSelectedPreview.Image?.Dispose();
                _picSelectedPreview.Image = null;

                if (_canvas.SelectedEnemy is RtEnemy enemy)
                {
                    _pnlEnemyProps.Visible = true; _pnlObjectProps.Visible = false;
                    _pnlLevelProps.Visible = false;

                    _picSelectedPreview.Image = _project.Gfx.RenderEnemySpriteIcon(enemy.Type, enemy.InitState, enemy.Param2, 64, 64);
                    // Screen coordinates are the pixel position shifted right by 8, so X = 600
                    // lies in screen 2.
                    _lblSelectedTitle.Text = $"👾 {RtCatalog.GetEnemyName(enemy.Type, enemy.Param2)}\nTela ({enemy.WorldX >> 8}, {enemy.WorldY >> 8}) | X={enemy.WorldX}, Y={enemy.WorldY}";

                    // Unknown type bytes select no item, so an inspector edit keeps the enemy's own
                    // type byte.
                    _cmbInsEnemyType.SelectedIndex = enemy.Type switch { 0x04 => 0, 0x08 => 1, 0x0C => 2, 0x10 => 3, 0x20 => 4, 0x24 => 5, 0x28 => 6, 0x2C => 7, _ => -1 };
                    _nudInsEnemyVariant.Value = enemy.ColorVariant;
                    _chkInsEnemyLeft.Checked = enemy.FacingLeft;
                    _nudInsEnemyStateRaw.Value = enemy.InitState;

                    int poseIdx = -1;
                    for (int p = 0; p < RtCatalog.EnemyPoses.Count; p++)
                        if (RtCatalog.EnemyPoses[p].Byte == enemy.InitState) { poseIdx = p; break; }
                    // No matching pose byte selects the custom item at index Count.
                    _cmbInsEnemyPose.SelectedIndex = poseIdx >= 0 ? poseIdx : RtCatalog.EnemyPoses.Count;

                    // Maxima are lowered to the level size before the values are set, and the
                    // values are clamped as well, so entities outside the level do not make the
                    // control throw.
                    _nudInsEnemyX.Maximum = _currentLevel.PixelWidth - 1;
                    _nudInsEnemyY.Maximum = _currentLevel.PixelHeight - 1;
                    _nudInsEnemyX.Value = Math.Clamp(enemy.WorldX, 0, _currentLevel.PixelWidth - 1);
                    _nudInsEnemyY.Value = Math.Clamp(enemy.WorldY, 0, _currentLevel.PixelHeight - 1);

                    _cmbInsEnemyPlane.SelectedIndex = enemy.FloorPlane switch { 0x40 => 1, 0xC0 => 2, _ => 0 };
                    _nudInsEnemyParam2.Value = enemy.Param2;
                    _nudInsEnemyParam3.Value = enemy.Param3;

                    // The list row is looked up only when the selection came from the canvas; a
                    // click in the list passes true to keep its own row.
                    if (!preserveListSelection)
                    {
                        int listIdx = _entityListBacking.IndexOf(enemy);
                        if (listIdx >= 0) _lstEntities.SelectedIndex = listIdx;
                    }
                }
                else if (_canvas.SelectedObject is RtObject obj)
                {
                    _pnlEnemyProps.Visible = false; _pnlObjectProps.Visible = true;
                    _pnlLevelProps.Visible = false;

                    _picSelectedPreview.Image = _project.Gfx.RenderObjectSpriteIcon(obj.Type, 64, 64);
                    _lblSelectedTitle.Text = $"🚪 {RtCatalog.GetObjectName(obj.Type, obj.Subtype)}\nTela ({obj.WorldX >> 8}, {obj.WorldY >> 8}) | X={obj.WorldX}, Y={obj.WorldY}";

                    // An unknown type byte selects no item, and ApplyObjectInspectorEdits then
                    // keeps the object's own type.
                    _cmbInsObjType.SelectedIndex = obj.Type switch { 0x40 => 0, 0x41 => 1, 0x42 => 2, 0x43 => 3, 0x48 => 4, 0x49 => 5, 0x4A => 6, 0x4C => 7, 0x4D => 8, 0x50 => 9, _ => -1 };
                    _cmbInsDoorReward.Enabled = obj.IsDoor;
                    _chkInsDoorUpperBit.Enabled = obj.IsDoor;
                    if (obj.IsDoor)
                    {
                        // The reward is read from bits 0x38 of the subtype; when no mode's byte
                        // matches, the first mode is shown.
                        int rewMasked = obj.Subtype & 0x38;
                        int ridx = 0;
                        for (int i = 0; i < RtCatalog.DoorRewardModes.Count; i++)
                            if (RtCatalog.DoorRewardModes[i].Byte == rewMasked) { ridx = i; break; }
                        // Non-door objects skip this and keep the reward and upper-bit controls
                        // disabled, showing whatever values they had before.
                        _cmbInsDoorReward.SelectedIndex = ridx;
                        _chkInsDoorUpperBit.Checked = (obj.Subtype & 0x04) != 0;
                    }
                    _nudInsObjSubRaw.Value = obj.Subtype;
                    _cmbInsObjPlane.SelectedIndex = obj.FloorPlane == 0x40 ? 1 : 0;
                    _nudInsObjX.Maximum = _currentLevel.PixelWidth - 1;
                    _nudInsObjY.Maximum = _currentLevel.PixelHeight - 1;
                    _nudInsObjX.Value = Math.Clamp(obj.WorldX, 0, _currentLevel.PixelWidth - 1);
                    _nudInsObjY.Value = Math.Clamp(obj.WorldY, 0, _currentLevel.PixelHeight - 1);

                    if (!preserveListSelection)
                    {
                        int listIdx = _entityListBacking.IndexOf(obj);
                        if (listIdx >= 0) _lstEntities.SelectedIndex = listIdx;
                    }
                }
                else
                {
                    _pnlEnemyProps.Visible = false; _pnlObjectProps.Visible = false;
                    _pnlLevelProps.Visible = true;

                    _lblSelectedTitle.Text = $"🗺 {_currentLevel.DisplayName}\nInimigos: {_currentLevel.Enemies.Count} | Objetos: {_currentLevel.Objects.Count}";
                    _lblLvlDimensions.Text = $"Tamanho: {_currentLevel.WidthChunks} x {_currentLevel.HeightChunks} Telas ({_currentLevel.PixelWidth} x {_currentLevel.PixelHeight} px)\nClique num inimigo ou objeto para editá-lo.";

                    // Any non-zero bank is shown as index 1.
                    _cmbLvlTileBank.SelectedIndex = _currentLevel.TileBank == 0 ? 0 : 1;
                    // Limits are one less than the level's width and height in screens; a level 12
                    // screens wide allows X from 0 to 11.
                    _nudLvlStartX.Maximum = _nudLvlCheckX.Maximum = _nudLvlEndX.Maximum = _currentLevel.WidthChunks - 1;
                    _nudLvlStartY.Maximum = _nudLvlCheckY.Maximum = _nudLvlEndY.Maximum = _currentLevel.HeightChunks - 1;
                    _nudLvlStartX.Value = Math.Clamp(_currentLevel.StartChunkX, 0, _currentLevel.WidthChunks - 1);
                    _nudLvlStartY.Value = Math.Clamp(_currentLevel.StartChunkY, 0, _currentLevel.HeightChunks - 1);
                    _nudLvlCheckX.Value = Math.Clamp(_currentLevel.CheckpointChunkX, 0, _currentLevel.WidthChunks - 1);
                    _nudLvlCheckY.Value = Math.Clamp(_currentLevel.CheckpointChunkY, 0, _currentLevel.HeightChunks - 1);
                    _nudLvlEndX.Value = Math.Clamp(_currentLevel.EndChunkX, 0, _currentLevel.WidthChunks - 1);
                    _nudLvlEndY.Value = Math.Clamp(_currentLevel.EndChunkY, 0, _currentLevel.HeightChunks - 1);

                    if (!preserveListSelection) _lstEntities.SelectedIndex = -1;
                }
            }
            finally { _suppressUiEvents = false; }
        }

        /// <summary>
        /// Copies every enemy inspector field into the selected enemy after pushing one undo
        /// snapshot, then repaints and refreshes. Ignored while suppressed, with no selection or
        /// with no level bound.
        /// </summary>
        private void ApplyEnemyInspectorEdits(bool fromRawParam2 = false)
        {
            if (_suppressUiEvents || _canvas.SelectedEnemy == null || _currentLevel == null) return;
            // Each user change to a field calls this once, so each field change becomes its own
            // undo step.
            PushUndoSnapshot();

            var enemy = _canvas.SelectedEnemy;
            // Parallel to the type combo's items; index 3 gives 0x10.
            byte[] typeBytes = { 0x04, 0x08, 0x0C, 0x10, 0x20, 0x24, 0x28, 0x2C };
            // Index -1 (an unknown type) writes nothing, so the enemy's own type byte survives
            // other edits.
            if (_cmbInsEnemyType.SelectedIndex >= 0) enemy.Type = typeBytes[_cmbInsEnemyType.SelectedIndex];
            // Only one of these two is written per call; the refresh at the end reads both back,
            // so the controls show whatever the enemy holds afterwards.
            if (fromRawParam2) enemy.Param2 = (byte)_nudInsEnemyParam2.Value;
            else enemy.ColorVariant = (int)_nudInsEnemyVariant.Value;

            enemy.InitState = (byte)_nudInsEnemyStateRaw.Value;
            enemy.WorldX = (int)_nudInsEnemyX.Value;
            enemy.WorldY = (int)_nudInsEnemyY.Value;
            // Indices 1 and 2 give 0x40 and 0xC0; anything else, including -1, gives 0x80.
            enemy.FloorPlane = _cmbInsEnemyPlane.SelectedIndex switch { 1 => 0x40, 2 => 0xC0, _ => 0x80 };
            enemy.Param3 = (byte)_nudInsEnemyParam3.Value;

            // RefreshInspectorFromSelection re-reads the enemy, so values changed by property
            // setters show up immediately.
            _canvas.Invalidate(); OnLevelDataChanged(); RefreshInspectorFromSelection();
        }

        /// <summary>
        /// Object counterpart of ApplyEnemyInspectorEdits: one snapshot, then type, subtype, plane
        /// and position are copied from the controls.
        /// </summary>
        private void ApplyObjectInspectorEdits()
        {
            if (_suppressUiEvents || _canvas.SelectedObject == null || _currentLevel == null) return;
            PushUndoSnapshot();

            var obj = _canvas.SelectedObject;
            byte[] typeBytes = { 0x40, 0x41, 0x42, 0x43, 0x48, 0x49, 0x4A, 0x4C, 0x4D, 0x50 };
            if (_cmbInsObjType.SelectedIndex >= 0) obj.Type = typeBytes[_cmbInsObjType.SelectedIndex];
            // The raw subtype is always copied, so reward and upper-bit choices reach the object
            // only through this field.
            obj.Subtype = (byte)_nudInsObjSubRaw.Value;
            obj.FloorPlane = _cmbInsObjPlane.SelectedIndex == 1 ? (byte)0x40 : (byte)0x80;
            obj.WorldX = (int)_nudInsObjX.Value;
            obj.WorldY = (int)_nudInsObjY.Value;
            _canvas.Invalidate(); OnLevelDataChanged(); RefreshInspectorFromSelection();
        }

        /// <summary>
        /// Copies all six screen coordinates into the level header after one snapshot; the
        /// controls' ranges keep each value within the level.
        /// </summary>
        private void ApplyLevelHeaderEdits()
        {
            if (_suppressUiEvents || _currentLevel == null) return;
            PushUndoSnapshot();
            _currentLevel.StartChunkX = (byte)_nudLvlStartX.Value;
            _currentLevel.StartChunkY = (byte)_nudLvlStartY.Value;
            _currentLevel.CheckpointChunkX = (byte)_nudLvlCheckX.Value;
            _currentLevel.CheckpointChunkY = (byte)_nudLvlCheckY.Value;
            _currentLevel.EndChunkX = (byte)_nudLvlEndX.Value;
            _currentLevel.EndChunkY = (byte)_nudLvlEndY.Value;
            _canvas.Invalidate(); OnLevelDataChanged();
        }

        /// <summary>
        /// Rebuilds the entity list and its backing list together: enemies first, then objects,
        /// each group sorted by X. Selection events raised by clearing are suppressed.
        /// </summary>
        private void RefreshEntityListBox()
        {
            if (_currentLevel == null) return;
            _suppressUiEvents = true;
            _lstEntities.BeginUpdate();
            try
            {
                _lstEntities.Items.Clear();
                _entityListBacking.Clear();
                // OrderBy sorts a copy, so the order of enemies stored in the level is left as it
                // is.
                foreach (var e in _currentLevel.Enemies.OrderBy(e => e.WorldX))
                {
                    _entityListBacking.Add(e);
                    _lstEntities.Items.Add($"[Inimigo] {RtCatalog.GetEnemyName(e.Type, e.Param2)} @ ({e.WorldX},{e.WorldY})");
                }
                foreach (var o in _currentLevel.Objects.OrderBy(o => o.WorldX))
                {
                    _entityListBacking.Add(o);
                    _lstEntities.Items.Add($"[Objeto] {RtCatalog.GetObjectName(o.Type, o.Subtype)} @ ({o.WorldX},{o.WorldY})");
                }
            }
            finally { _lstEntities.EndUpdate(); _suppressUiEvents = false; }
        }

        // ------------------------------------------------------------------
        // Undo / Redo
        // ------------------------------------------------------------------

        private void PushUndoSnapshot()
        {
            // Keeps up to 40 snapshots per level; when full, the oldest is dropped before the new
            // one is pushed. Does nothing without a bound level.
            if (_currentLevel == null) return;
            int ix = _currentLevel.LevelNumber - 1;
            var s = _undoStacks[ix];
            // Take reads from the top, so the 39 newest are kept; Reverse makes the oldest come
            // first, so pushing them rebuilds the original order. With 40 entries the oldest is
            // dropped and the new push brings the count back to 40.
            if (s.Count >= 40)
            {
                var tmp = s.Take(39).Reverse().ToArray();
                s.Clear();
                foreach (var t in tmp) s.Push(t);
            }
            // CloneSnapshot captures the state before the caller's change, which is why every edit
            // path calls this before it writes.
            s.Push(_currentLevel.CloneSnapshot());
            _redoStacks[ix].Clear();
        }

        /// <summary>
        /// Swaps the current state with the newest snapshot of this level: the present goes onto
        /// redo, the snapshot is restored in place into _currentLevel.
        /// </summary>
        private void PerformUndo()
        {
            if (_currentLevel == null) return;
            int ix = _currentLevel.LevelNumber - 1;
            if (_undoStacks[ix].Count == 0) return;
            _redoStacks[ix].Push(_currentLevel.CloneSnapshot());
            var prev = _undoStacks[ix].Pop();
            _currentLevel.RestoreFromSnapshot(prev);
            // The selection is dropped, so the refresh falls back to the level panel instead of
            // showing entities from before the restore.
            _canvas.SelectedEnemy = null; _canvas.SelectedObject = null;
            _canvas.RebuildFullBackgroundCache(); _minimap.SetLevelAndBackground(_currentLevel, _canvas.CachedBackground!);
            // Undo can bring back a different tile bank, so the thumbnails are rebuilt along with
            // the background.
            RebuildMetatilePalette();
            OnLevelDataChanged(); RefreshInspectorFromSelection();
        }

        /// <summary>
        /// Mirror of PerformUndo: the present goes onto the undo stack and the newest redo snapshot
        /// is restored.
        /// </summary>
        private void PerformRedo()
        {
            if (_currentLevel == null) return;
            int ix = _currentLevel.LevelNumber - 1;
            if (_redoStacks[ix].Count == 0) return;
            _undoStacks[ix].Push(_currentLevel.CloneSnapshot());
            var fut = _redoStacks[ix].Pop();
            _currentLevel.RestoreFromSnapshot(fut);
            _canvas.SelectedEnemy = null; _canvas.SelectedObject = null;
            _canvas.RebuildFullBackgroundCache(); _minimap.SetLevelAndBackground(_currentLevel, _canvas.CachedBackground!);
            RebuildMetatilePalette();
            OnLevelDataChanged(); RefreshInspectorFromSelection();
        }

        /// <summary>
        /// Removes every enemy or every object of the current level after a confirmation and one
        /// undo snapshot, and drops the matching selection.
        /// </summary>
        private void ClearLevelEntities(bool enemies)
        {
            if (_currentLevel == null) return;
            string what = enemies ? "TODOS os inimigos" : "TODOS os objetos";
            if (MessageBox.Show(this, $"Tem certeza que deseja remover {what} do {_currentLevel.DisplayName}?", "Confirmar Limpeza", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            PushUndoSnapshot();
            if (enemies) { _currentLevel.Enemies.Clear(); _canvas.SelectedEnemy = null; }
            else { _currentLevel.Objects.Clear(); _canvas.SelectedObject = null; }
            _canvas.Invalidate(); OnLevelDataChanged(); RefreshInspectorFromSelection();
        }

        /// <summary>
        /// Common follow-up after any edit: marks the project dirty and refreshes the title, entity
        /// list, canvas, minimap and capacity readout. It does not rebuild the background cache, so
        /// callers that change tiles rebuild it first.
        /// </summary>
        private void OnLevelDataChanged()
        {
            _hasUnsavedChanges = true;
            UpdateWindowTitle();
            RefreshEntityListBox();
            _canvas.Invalidate();
            _minimap.SetLevelAndBackground(_currentLevel!, _canvas.CachedBackground!);
            // Runs a full test serialization each time, so the status bar reflects every change as
            // it happens.
            UpdateCapacityStatus();
        }

        private void UpdateWindowTitle()
        {
            if (_project == null) { Text = "RTEditor — Rolling Thunder Level Editor (Exige Rev 3)"; return; }
            string dirty = _hasUnsavedChanges ? " * [Modificado]" : "";
            // Shows the level and the source file name, with a marker while there are unsaved
            // edits.
            Text = $"RTEditor — {_currentLevel?.DisplayName} — {Path.GetFileName(_project.LoadInfo.SourcePath)}{dirty}";
        }

        private void UpdateCapacityStatus()
        {
            if (_project == null) return;
            try
            {
                // isTestOnly is set here; SaveRom runs the same call with false before it writes
                // the zip.
                var stats = LevelSerializer.SerializeProjectToRoms(_project, isTestOnly: true);
                FormatCapacityStats(stats);
            }
            catch (Exception ex)
            {
                // A serialization error is shown in red in the status bar instead of a dialog, so
                // edits can go on while the data does not fit.
                _stsCapacity.Text = "⚠ Limite de Memória ROM: " + ex.Message;
                _stsCapacity.ForeColor = System.Drawing.Color.FromArgb(255, 110, 110);
            }
        }

        /// <summary>
        /// Shows the free bytes for enemies and objects, each with an approximate count, plus free
        /// screen slots for each layer.
        /// </summary>
        private void FormatCapacityStats(RomSpaceStats stats)
        {
            // Counts are free bytes divided by 7 for enemies and by 5 for objects, never below
            // zero: 70 free enemy bytes show "~10", and 23 free object bytes show "~4".
            int eb = Math.Max(0, stats.EnemyBankFreeBytes / 7);
            int ob = Math.Max(0, stats.ObjectPoolFreeBytes / 5);
            _stsCapacity.ForeColor = System.Drawing.Color.FromArgb(190, 220, 245);
            _stsCapacity.Text = $"ROM Livre — Inimigos: {stats.EnemyBankFreeBytes} B (~{eb}) | " +
                                $"Objetos: {stats.ObjectPoolFreeBytes} B (~{ob}) | " +
                                $"Telas Livres (L0/L1/L2): {stats.LayerChunkFreeSlots[0]}/{stats.LayerChunkFreeSlots[1]}/{stats.LayerChunkFreeSlots[2]}";
        }

        private void Canvas_CursorMovedWorld(object? sender, CursorWorldEventArgs e)
        {
            // Shows the low byte of each coordinate in hex as well; X = 600 shows as 0x58.
            _stsCursor.Text = $"X: {e.WorldX} (0x{e.WorldX & 0xFF:X2})  Y: {e.WorldY} (0x{e.WorldY & 0xFF:X2})  |  Tela ({e.ChunkX}, {e.ChunkY})  |  Bloco ({e.MetaX}, {e.MetaY})";
        }

        /// <summary>
        /// Flips one layer's flag, then rebuilds the cached background and gives it to the minimap;
        /// values outside 0 to 2 only cause the rebuild.
        /// </summary>
        private void ToggleBgLayerVisibility(int layer)
        {
            if (layer == 0) _canvas.ShowLayer0 = !_canvas.ShowLayer0;
            else if (layer == 1) _canvas.ShowLayer1 = !_canvas.ShowLayer1;
            else if (layer == 2) _canvas.ShowLayer2 = !_canvas.ShowLayer2;
            _canvas.RebuildFullBackgroundCache();
            _minimap.SetLevelAndBackground(_currentLevel!, _canvas.CachedBackground!);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Never hijack a key the user is typing into an input control.
            if (ActiveControl is NumericUpDown || ActiveControl is TextBox or ComboBox) return;
            // Let Ctrl/Alt shortcuts (Save, Undo, Redo, ...) reach their menu items.
            if (e.Control || e.Alt) return;
            // Setting the tab index also runs the tab handler, which selects the same tool, so the
            // result is the same either way.
            switch (e.KeyCode)
            {
                // E, O, B and C pick the matching palette tab as well as the tool; V only switches
                // to select mode.
                case Keys.E: _leftTabs.SelectedIndex = 0; SelectToolRadio(_rbToolEnemy, EditorToolMode.PlaceEnemy); break;
                case Keys.O: _leftTabs.SelectedIndex = 1; SelectToolRadio(_rbToolObject, EditorToolMode.PlaceObject); break;
                case Keys.B: _leftTabs.SelectedIndex = 2; SelectToolRadio(_rbToolBgMeta, EditorToolMode.PaintMetatile); break;
                case Keys.C: _leftTabs.SelectedIndex = 3; SelectToolRadio(_rbToolBgChunk, EditorToolMode.PaintChunk); break;
                case Keys.V: SelectToolRadio(_rbToolSelect, EditorToolMode.SelectMoveEntity); break;
            }
        }

        private void ShowQuickGuide()
        {
            MessageBox.Show(this,
                "Guia Rápido — RTEditor (Rolling Thunder MAME Rev 3)\n\n" +
                "• Níveis 1 ao 10: Selecione Story 1 (Areas 1-5) e Story 2 (Areas 6-10) no topo.\n" +
                "• Selecionar / Mover (Tecla V): Clique e arraste inimigos ou objetos; Delete apaga; Ctrl+D duplica; Setas movem 1px (Shift+Setas 8px).\n" +
                "• Adicionar Inimigos (Tecla E): Escolha qualquer Masker, Ninja, Gelzo, Morcego, Homem de Fogo, Pantera ou Maboo na aba Inimigos e clique no mapa.\n" +
                "• Adicionar Objetos & Portas (Tecla O): Use os Kits Rápidos [BULLET] / [ARMS] ou portas individuais, ventiladores e lasers. Com o Auto-Alinhar ativo, as portas ficam na altura exata exigida pela CPU do jogo!\n" +
                "• Editar Background (Tecla B / C): Pinte blocos 32x32 nas Camadas 0 (Fundo), 1 (Meio) e 2 (Frente/Colisão), ou cole telas inteiras de 256x256. Clique Direito no mapa funciona como Conta-Gotas!\n" +
                "• Navegação: Ctrl + Roda do Mouse ajusta o Zoom; Botão do Meio ou Espaço + Arrastar move a câmera; clique no Minimapa para saltar rapidamente.\n" +
                "• Testar no MAME (F5): Salva a ROM recalculando os checksums 6809 ($FFEF) e abre direto no MAME!",
                "RTEditor — Guia Rápido", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ------------------------------------------------------------------
        // Export & Test in MAME
        // ------------------------------------------------------------------

        private bool SaveRom(bool saveAs)
        {
            // Serializes the project into its ROM files and writes them as a zip. Returns true
            // only after a successful write, and false when nothing is loaded, the dialog is
            // cancelled or an exception occurs.
            if (_project == null) { MessageBox.Show(this, "Carregue primeiro a ROM rthunder.zip (Rev 3)!", "RTEditor", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }

            string outPath = _project.LoadInfo.SourcePath;
            // A folder load, an empty source path or Save As goes through the dialog; otherwise
            // the zip that was loaded is overwritten.
            if (saveAs || !_project.LoadInfo.LoadedFromZip || string.IsNullOrWhiteSpace(outPath))
            {
                using var sfd = new SaveFileDialog
                {
                    Title = "Salvar ROM Rolling Thunder (Rev 3)",
                    Filter = "MAME ROM ZIP (*.zip)|*.zip",
                    FileName = "rthunder.zip"
                };
                if (!string.IsNullOrWhiteSpace(outPath))
                {
                    // When the source was a folder it becomes the start directory; for a file its
                    // parent directory is used.
                    string? dir = Directory.Exists(outPath) ? outPath : Path.GetDirectoryName(outPath);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) sfd.InitialDirectory = dir;
                }
                if (sfd.ShowDialog(this) != DialogResult.OK) return false;
                outPath = sfd.FileName;
            }

            Cursor = Cursors.WaitCursor;
            try
            {
                // Serialization runs first so LoadInfo.RomFiles holds the edits when SaveToZip
                // writes them; the stats it returns update the status bar.
                var stats = LevelSerializer.SerializeProjectToRoms(_project, isTestOnly: false);
                RomValidator.SaveToZip(outPath, _project.LoadInfo.RomFiles, _project.LoadInfo.ExtraZipEntries, backupOriginal: true);
                // The saved zip becomes the source, so the next plain Save writes to it.
                _project.LoadInfo.SourcePath = outPath;
                _project.LoadInfo.LoadedFromZip = true;
                // Only reached after the zip is written, so a failed save keeps the dirty flag and
                // the close prompt.
                _hasUnsavedChanges = false;

                _stsRomStatus.Text = "✔ Salvo em " + Path.GetFileName(outPath) + " (Backup .bak garantido)";
                _stsRomStatus.ForeColor = System.Drawing.Color.FromArgb(115, 240, 155);
                UpdateWindowTitle();
                FormatCapacityStats(stats);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível salvar a ROM:\n" + ex.Message, "RTEditor — Erro ao Salvar", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Writes the whole level at 1:1 scale to a PNG: cached background, then objects, then
        /// enemies, so enemies are drawn over objects. Hidden entity types are left out.
        /// </summary>
        private void ExportCurrentLevelPng()
        {
            if (_project == null || _currentLevel == null || _canvas.CachedBackground == null) return;
            using var sfd = new SaveFileDialog
            {
                Title = "Exportar " + _currentLevel.DisplayName + " como PNG",
                Filter = "Imagem PNG (*.png)|*.png",
                FileName = $"RollingThunder_Nivel{_currentLevel.LevelNumber}.png"
            };
            if (sfd.ShowDialog(this) != DialogResult.OK) return;

            // The bitmap has the level's full pixel size and ARGB format; it and the Graphics
            // object are disposed before the method returns.
            using var finalBmp = new Bitmap(_currentLevel.PixelWidth, _currentLevel.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(finalBmp))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                // The cached background already reflects the layer visibility and collision
                // overlay shown on screen.
                g.DrawImage(_canvas.CachedBackground, 0, 0);
                if (_canvas.ShowObjects)
                    foreach (var o in _currentLevel.Objects) _project.Gfx.DrawObjectOnGraphics(g, o, _currentLevel.PixelHeight, 1f);
                if (_canvas.ShowEnemies)
                    foreach (var e in _currentLevel.Enemies) _project.Gfx.DrawEnemyOnGraphics(g, e, _currentLevel.PixelHeight, 1f);
            }
            finalBmp.Save(sfd.FileName, System.Drawing.Imaging.ImageFormat.Png);
            MessageBox.Show(this, "Imagem exportada com sucesso:\n" + sfd.FileName, "RTEditor — Exportar PNG", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Lets the user pick the emulator executable. Cancelling keeps the current path.
        /// </summary>
        private void ConfigureMamePath()
        {
            using var ofd = new OpenFileDialog
            {
                Title = "Localizar mame.exe",
                Filter = "Executável MAME (mame*.exe)|mame*.exe|Executáveis (*.exe)|*.exe",
                FileName = "mame.exe"
            };
            if (Directory.Exists(@"C:\GEMINI_TESTE_AQUI\MAME")) ofd.InitialDirectory = @"C:\GEMINI_TESTE_AQUI\MAME";
            if (ofd.ShowDialog(this) == DialogResult.OK) _mameExePath = ofd.FileName;
        }

        /// <summary>
        /// Starts the emulator on either the saved zip or a temporary copy. Does nothing without a
        /// project, or when no emulator executable exists after the user is asked.
        /// </summary>
        private void TestInMame()
        {
            if (_project == null) { MessageBox.Show(this, "Carregue primeiro a ROM rthunder.zip (Rev 3)!", "RTEditor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (!File.Exists(_mameExePath))
            {
                ConfigureMamePath();
                if (!File.Exists(_mameExePath)) return;
            }

            if (_hasUnsavedChanges)
            {
                var res = MessageBox.Show(this, "Deseja salvar as alterações na ROM antes de abrir o MAME?", "RTEditor — Testar no MAME", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (res == DialogResult.Cancel) return;
                // Answering No does not stop the test. When the saved zip is used directly, the
                // emulator then loads the file as last saved, without the pending edits.
                if (res == DialogResult.Yes && !SaveRom(false)) return;
            }

            try
            {
                string outDir;
                // The emulator is given a set name plus a ROM directory, so the saved zip can be
                // used in place only when it carries that exact file name.
                if (_project.LoadInfo.LoadedFromZip && Path.GetFileName(_project.LoadInfo.SourcePath).Equals("rthunder.zip", StringComparison.OrdinalIgnoreCase))
                {
                    outDir = Path.GetDirectoryName(_project.LoadInfo.SourcePath)!;
                }
                else
                {
                    // Otherwise the current edits are serialized and written under the required
                    // name into a fixed folder in the temporary directory, without a backup, and
                    // the saved project files are left as they are.
                    outDir = Path.Combine(Path.GetTempPath(), "RTEditor_MameTest");
                    Directory.CreateDirectory(outDir);
                    LevelSerializer.SerializeProjectToRoms(_project, isTestOnly: false);
                    RomValidator.SaveToZip(Path.Combine(outDir, "rthunder.zip"), _project.LoadInfo.RomFiles, _project.LoadInfo.ExtraZipEntries, backupOriginal: false);
                }

                // UseShellExecute is off so the executable runs directly, in its own folder as
                // working directory.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _mameExePath,
                    WorkingDirectory = Path.GetDirectoryName(_mameExePath)!,
                    UseShellExecute = false
                };
                // ArgumentList quotes each argument separately, so a directory path with spaces
                // arrives as one value.
                psi.ArgumentList.Add("rthunder");
                psi.ArgumentList.Add("-rompath");
                psi.ArgumentList.Add(outDir);
                psi.ArgumentList.Add("-window");
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível abrir o MAME:\n" + ex.Message, "RTEditor — Testar no MAME", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ------------------------------------------------------------------
        // Helpers & Control Factories
        // ------------------------------------------------------------------

        private sealed class DarkColorTable : ProfessionalColorTable
        {
            /// <summary>
            /// Colours for the menu renderer: selected and pressed items, drop-down background,
            /// image margin, borders and separators in the dark theme.
            /// </summary>
            public override System.Drawing.Color MenuItemSelected => System.Drawing.Color.FromArgb(50, 90, 150);
            public override System.Drawing.Color MenuItemBorder => System.Drawing.Color.FromArgb(80, 130, 200);
            public override System.Drawing.Color ToolStripDropDownBackground => System.Drawing.Color.FromArgb(26, 30, 38);
            public override System.Drawing.Color ImageMarginGradientBegin => System.Drawing.Color.FromArgb(26, 30, 38);
            public override System.Drawing.Color ImageMarginGradientMiddle => System.Drawing.Color.FromArgb(26, 30, 38);
            public override System.Drawing.Color ImageMarginGradientEnd => System.Drawing.Color.FromArgb(26, 30, 38);
            public override System.Drawing.Color MenuBorder => System.Drawing.Color.FromArgb(60, 70, 88);
            public override System.Drawing.Color MenuItemPressedGradientBegin => System.Drawing.Color.FromArgb(38, 44, 56);
            public override System.Drawing.Color MenuItemPressedGradientEnd => System.Drawing.Color.FromArgb(38, 44, 56);
            public override System.Drawing.Color SeparatorDark => System.Drawing.Color.FromArgb(60, 68, 84);
        }

        /// <summary>
        /// Makes a button-style tool radio. Its initial Checked is set before the handler is
        /// attached, so building the toolbar never touches _canvas, which does not exist at that
        /// point.
        /// </summary>
        private RadioButton CreateToolRadio(string text, bool isChecked, EditorToolMode mode)
        {
            var rb = new RadioButton
            {
                Appearance = Appearance.Button,
                Text = text,
                Checked = isChecked,
                AutoSize = false,
                Size = new System.Drawing.Size(88, 30),
                FlatStyle = FlatStyle.Flat,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                BackColor = isChecked ? System.Drawing.Color.FromArgb(48, 105, 185) : System.Drawing.Color.FromArgb(40, 45, 58),
                ForeColor = System.Drawing.Color.White,
                Cursor = Cursors.Hand,
                Margin = new Padding(1, 1, 1, 0)
            };
            // The checked colour is set both here and through BackColor in the handler below, so
            // the radio shows the same highlight in both places.
            rb.FlatAppearance.CheckedBackColor = System.Drawing.Color.FromArgb(48, 105, 185);
            rb.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(75, 88, 112);
            // Runs for both checking and unchecking to update the colour; only the radio that
            // becomes checked sends its mode to the canvas.
            rb.CheckedChanged += (_, _) =>
            {
                rb.BackColor = rb.Checked ? System.Drawing.Color.FromArgb(48, 105, 185) : System.Drawing.Color.FromArgb(40, 45, 58);
                if (rb.Checked)
                {
                    _canvas.ToolMode = mode;
                    _canvas.Invalidate();
                }
            };
            return rb;
        }

        /// <summary>
        /// Checks the radio and also sets the mode directly, because checking an already-checked
        /// radio raises no event.
        /// </summary>
        private void SelectToolRadio(RadioButton target, EditorToolMode mode)
        {
            target.Checked = true;
            _canvas.ToolMode = mode;
            _canvas.Invalidate();
        }

        /// <summary>
        /// Creates a flat 30-pixel-high button; callers set Location or Dock where they need it.
        /// </summary>
        private static Button CreateToolbarButton(string text, System.Drawing.Color bg, int width)
        {
            var b = new Button
            {
                Text = text,
                Size = new System.Drawing.Size(width, 30),
                BackColor = bg,
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Margin = new Padding(2, 1, 2, 0)
            };
            b.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(85, 98, 122);
            return b;
        }

        /// <summary>
        /// Creates an overlay checkbox that passes its new state to the callback. The initial value
        /// is set before the handler is attached, so no callback runs at construction.
        /// </summary>
        private static CheckBox CreateTopCheck(string text, bool initial, Action<bool> onChanged)
        {
            var c = new CheckBox
            {
                Text = text,
                Checked = initial,
                AutoSize = true,
                ForeColor = System.Drawing.Color.FromArgb(215, 225, 240),
                Margin = new Padding(4, 7, 2, 0),
                Cursor = Cursors.Hand
            };
            c.CheckedChanged += (_, _) => onChanged(c.Checked);
            return c;
        }

        /// <summary>
        /// Thin vertical bar between toolbar groups.
        /// </summary>
        private static Panel CreateToolbarSep() => new Panel { Size = new System.Drawing.Size(2, 26), BackColor = System.Drawing.Color.FromArgb(58, 66, 82), Margin = new Padding(4, 3, 4, 0) };

        /// <summary>
        /// Adds a plain label at a fixed position inside the parent.
        /// </summary>
        private static void AddFieldLabel(Control parent, string text, int x, int y)
        {
            parent.Controls.Add(new Label { Text = text, Location = new System.Drawing.Point(x, y), AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(205, 215, 230) });
        }

        /// <summary>
        /// Builds a dark NumericUpDown; the starting value is clamped into the range, and hex
        /// switches the display to hexadecimal.
        /// </summary>
        private static NumericUpDown CreateDarkNumeric(int min, int max, int val, System.Drawing.Point loc, int width, bool hex = false)
        {
            var n = new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Value = Math.Clamp(val, min, max),
                Location = loc,
                Width = width,
                Hexadecimal = hex,
                BackColor = System.Drawing.Color.FromArgb(40, 45, 58),
                ForeColor = System.Drawing.Color.White
            };
            n.BorderStyle = BorderStyle.FixedSingle;
            return n;
        }
    }
}
