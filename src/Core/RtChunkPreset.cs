namespace RTEditor.Core
{
    /// <summary>
    /// Preset de chunk: IDs de metatile por camada, com a origem (level, chunk) e o tile bank.
    /// </summary>
    public sealed class RtChunkPreset
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Origin and tile bank are init-only, fixed when the preset is created; only Name can
        /// change later.
        /// </summary>
        public int SourceLevel { get; init; }
        public int SourceChunkX { get; init; }
        public int SourceChunkY { get; init; }
        public int TileBank { get; init; }

        /// <summary>Matrizes 8x8 com IDs de metatile, uma por camada.</summary>
        public int[,] Layer0 { get; init; } = new int[8, 8];
        public int[,] Layer1 { get; init; } = new int[8, 8];
        public int[,] Layer2 { get; init; } = new int[8, 8];
    }
}
