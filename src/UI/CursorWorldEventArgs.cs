namespace RTEditor.UI;

/// <summary>
/// Informa o mouse já convertido para coordenadas de mundo.
/// </summary>
public sealed class CursorWorldEventArgs : EventArgs
{
    /// <summary>
    /// World coordinates plus the chunk and meta coordinates derived from them for the same cursor
    /// point.
    /// </summary>
    public int WorldX { get; init; }
    public int WorldY { get; init; }
    public int ChunkX { get; init; }
    public int ChunkY { get; init; }
    public int MetaX { get; init; }
    public int MetaY { get; init; }
}
