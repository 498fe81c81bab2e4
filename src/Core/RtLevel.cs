/*
 * Models one level as a grid of chunk cells with start, checkpoint and end chunk coordinates,
 * scroll bytes, and lists of enemies and objects. Pixel size follows from 256 pixels per chunk,
 * and the Y conversions flip between a canvas with its origin at the top and a world with its
 * origin at the bottom, clamping into the level height. CloneSnapshot builds a deep copy for
 * undo/redo, and RestoreFromSnapshot writes such a copy back into this same instance, so the level
 * object keeps its identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RTEditor.Core
{
    public sealed class RtLevel
    {
        public int LevelNumber { get; init; }

        // Story e área derivados do número do nível (5 áreas por story).
        public int StoryIndex => (LevelNumber - 1) / 5;
        /// <summary>
        /// Example: level 7 gives story index 1 and area index 1, shown as Story 2 - Area 2.
        /// </summary>
        public int AreaIndex => (LevelNumber - 1) % 5;

        public string DisplayName => $"Nível {LevelNumber} (Story {StoryIndex + 1} - Area {AreaIndex + 1})";

        public int WidthChunks { get; init; }
        public int HeightChunks { get; init; }

        /// <summary>
        /// Each chunk is 256 pixels, so 4 chunks wide gives 1024 pixels.
        /// </summary>
        public int PixelWidth => WidthChunks * 256;
        public int PixelHeight => HeightChunks * 256;

        public byte TileBank { get; set; }

        public byte StartChunkX { get; set; }
        public byte StartChunkY { get; set; }
        public byte CheckpointChunkX { get; set; }
        public byte CheckpointChunkY { get; set; }
        public byte EndChunkX { get; set; }
        public byte EndChunkY { get; set; }

        /// <summary>4 bytes de velocidade de scroll.</summary>
        public byte[] ScrollSpeedBytes { get; set; } = { 0x10, 0x10, 0x10, 0x10 };

        /// <summary>
        /// Must be set by every initializer; it is indexed [x, y] and expected to be WidthChunks by
        /// HeightChunks with no null cells, since cloning calls Clone on each one.
        /// </summary>
        public required RtChunkCell[,] Chunks { get; set; }
        public List<RtEnemy> Enemies { get; set; } = new();
        public List<RtObject> Objects { get; set; } = new();

        /// <summary>Converte coordenada de tela top-down do canvas para mundo world-origin.</summary>
        public int TopDownToWorldY(int canvasY) => Math.Clamp(PixelHeight - 1 - canvasY, 0, PixelHeight - 1);

        /// <summary>Converte coordenada de mundo world-origin para tela top-down do canvas.</summary>
        public int WorldToTopDownY(int worldY) => Math.Clamp(PixelHeight - 1 - worldY, 0, PixelHeight - 1);

        public RtLevel CloneSnapshot()
        {
            // Clone para snapshot de undo/redo — sem alterar o estado original.
            var chunks = new RtChunkCell[WidthChunks, HeightChunks];
            // Cells are cloned one by one so later edits to the live level never reach the
            // snapshot.
            for (int ty = 0; ty < HeightChunks; ty++)
            for (int tx = 0; tx < WidthChunks; tx++)
                chunks[tx, ty] = Chunks[tx, ty].Clone();

            return new RtLevel
            {
                LevelNumber = LevelNumber,
                WidthChunks = WidthChunks,
                HeightChunks = HeightChunks,
                TileBank = TileBank,
                StartChunkX = StartChunkX, StartChunkY = StartChunkY,
                CheckpointChunkX = CheckpointChunkX, CheckpointChunkY = CheckpointChunkY,
                EndChunkX = EndChunkX, EndChunkY = EndChunkY,
                ScrollSpeedBytes = (byte[])ScrollSpeedBytes.Clone(),
                Chunks = chunks,
                Enemies = Enemies.Select(e => e.Clone()).ToList(),
                Objects = Objects.Select(o => o.Clone()).ToList()
            };
        }

        /// <summary>
        /// LevelNumber and the dimensions are kept from this instance, so snap needs at least this
        /// width and height in chunks or the chunk loop indexes out of range.
        /// </summary>
        public void RestoreFromSnapshot(RtLevel snap)
        {
            TileBank = snap.TileBank;
            StartChunkX = snap.StartChunkX;
            StartChunkY = snap.StartChunkY;
            CheckpointChunkX = snap.CheckpointChunkX;
            CheckpointChunkY = snap.CheckpointChunkY;
            EndChunkX = snap.EndChunkX;
            EndChunkY = snap.EndChunkY;
            ScrollSpeedBytes = (byte[])snap.ScrollSpeedBytes.Clone();
            // Cells and entities are cloned again rather than shared, so editing after an undo
            // leaves the stored snapshot reusable for another restore.
            for (int ty = 0; ty < HeightChunks; ty++)
                for (int tx = 0; tx < WidthChunks; tx++)
                    Chunks[tx, ty] = snap.Chunks[tx, ty].Clone();
            Enemies = snap.Enemies.Select(e => e.Clone()).ToList();
            Objects = snap.Objects.Select(o => o.Clone()).ToList();
        }
    }
}
