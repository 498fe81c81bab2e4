using RTEditor.Core;

namespace RTEditor.UI;

// SKELETON ONLY (to be replaced): members MainForm uses.
public sealed class LevelCanvasControl : Control
{
    public event EventHandler? RequestOpenRom;
    public event EventHandler<RectangleF>? ViewportChanged;
    public event EventHandler<CursorWorldEventArgs>? CursorMovedWorld;
    public event EventHandler? BeforeLevelMutated;
    public event EventHandler? LevelMutated;
    public event EventHandler? SelectionChanged;
    public event EventHandler<(int, int)>? MetatileEyedropped;
    public event EventHandler<RtChunkPreset>? ChunkEyedropped;

    public float Zoom { get; set; } = 2f;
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
    public byte NewEnemyDirectionFlag { get; set; } = 0x02;
    public bool AutoSnapDoorsAndFloors { get; set; } = true;
    public RtEnemy? SelectedEnemy { get; set; }
    public RtObject? SelectedObject { get; set; }
    public Bitmap? CachedBackground { get; private set; }

    public void BindLevel(RtProject project, RtLevel level) { }
    public void RebuildFullBackgroundCache() { }
    public void CenterOnWorldPoint(int x, int y) { }
    public void DuplicateSelectedEntity() { }
    public void DeleteSelectedEntity() { }
    public (int Y, byte Plane) SnapEnemyFloorAndPlane(int worldX, int worldY) => (worldY, 0x80);
}
