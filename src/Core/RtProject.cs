/*
 * Bundles one loaded project: ROM load info, graphics decoder, levels, three metatile libraries,
 * chunk presets, and a flag defaulting to true for syncing enemies across both difficulties.
 */
using System.Collections.Generic;

namespace RTEditor.Core;

public sealed class RtProject
{
    public required RomLoadResult LoadInfo { get; set; }
    public required GraphicsDecoder Gfx { get; init; }
    public List<RtLevel> Levels { get; init; } = new();
    public List<RtMetatile>[] MetatileLibraries { get; init; } = new[] { new List<RtMetatile>(), new List<RtMetatile>(), new List<RtMetatile>() };
    public List<RtChunkPreset> ChunkPresets { get; init; } = new();
    public bool SyncEnemiesToBothDifficulties { get; set; } = true;
}
