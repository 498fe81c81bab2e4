using System.Text;

namespace RTEditor.Core
{
    /// <summary>
    /// Carrega os níveis (geometria, metatiles, inimigos e objetos) a partir das ROMs
    /// e empacota inimigos e objetos de volta nos respetivos bancos.
    /// </summary>
    public static class LevelSerializer
    {
        // --- Leitores de Memória Big-Endian ---
        private static ushort ReadU16(ReadOnlySpan<byte> buf, int off) => (ushort)((buf[off] << 8) | buf[off + 1]);

        private static void WriteU16(Span<byte> buf, int off, ushort val)
        {
            buf[off] = (byte)(val >> 8);
            buf[off + 1] = (byte)(val & 0xFF);
        }

        /// <summary>
        /// Builds the whole project from the loaded ROM set. Assumes all named files exist in
        /// RomFiles; a missing key throws KeyNotFoundException. Offsets in the ROM are absolute CPU
        /// addresses, so 0x6000 or 0x8000 is subtracted to index the file arrays.
        /// </summary>
        public static RtProject LoadProject(RomLoadResult romLoad)
        {
            var romFiles = romLoad.RomFiles;
            var gfx = new GraphicsDecoder(romFiles);

            byte[] cpu1 = romFiles["rt3_20.m1"];
            byte[][] tileBanks = new byte[][]
            {
                romFiles["rt1_17.f1"],
                romFiles["rt1_18.h1"],
                romFiles["rt3_19.k1"]
            };
            byte[] enemyRom = romFiles["rt3_1b.9c"];
            byte[] cpu2 = romFiles["rt3_2b.12c"];
            byte[] enemiesRom = romFiles["rt3_3.12d"];

            var metatileLibraries = new List<RtMetatile>[] { new(), new(), new() };
            var offsetMaps = new Dictionary<ushort, int>[]
            {
                new(), new(), new()
            };

            var geometryOffsets = new List<int>();
            // Two banks of five levels each give geometry for levels 1-10; the demo level is added
            // only to the tile scan, not to the level list.
            for (int bank = 0; bank < 2; bank++)
            {
                int partTable = ReadU16(cpu1, 1 + bank * 2) - 0x6000;
                for (int i = 0; i < 5; i++)
                {
                    geometryOffsets.Add(ReadU16(cpu1, partTable + 1 + i * 2) - 0x6000);
                }
            }
            geometryOffsets.Add(947); // Demo Mode Level

            // Sorted sets make metatile ids depend only on which tile offsets are used, ordered by
            // offset, so reloading gives the same ids.
            var rawOffsetsSets = new SortedSet<ushort>[] { new(), new(), new() };
            foreach (int geoOff in geometryOffsets)
            {
                int w = cpu1[geoOff];
                int h = cpu1[geoOff + 1];
                // The level header is 13 bytes (size, bank, start, checkpoint, end, four scroll
                // bytes); the screen pointer table follows.
                int ptrTable = geoOff + 13;

                for (int idx = 0; idx < w * h; idx++)
                {
                    int scrAddr = ReadU16(cpu1, ptrTable + idx * 2) - 0x6000;
                    int layersCount = cpu1[scrAddr];
                    // Only the first three layers are read; a screen claiming more is truncated
                    // because there are only three tile banks.
                    for (int layer = 0; layer < layersCount && layer < 3; layer++)
                    {
                        ushort tileOff = ReadU16(cpu1, scrAddr + 1 + layer * 2);
                        for (int i = 0; i < 64; i++)
                        {
                            // Each layer screen holds 64 tile references, an 8x8 grid of
                            // big-endian words.
                            ushort tileRef = ReadU16(tileBanks[layer], tileOff + i * 2);
                            rawOffsetsSets[layer].Add(tileRef);
                        }
                    }
                }
            }

            for (int layer = 0; layer < 3; layer++)
            {
                foreach (var rawOff in rawOffsetsSets[layer])
                {
                    int id = metatileLibraries[layer].Count;
                    var m = new RtMetatile
                    {
                        Layer = layer,
                        Id = id,
                        OriginalRomOffset = rawOff,
                        RawBytes = tileBanks[layer].AsSpan(rawOff, 32).ToArray()
                    };
                    metatileLibraries[layer].Add(m);
                    offsetMaps[layer][rawOff] = id;
                }
            }

            var levels = new List<RtLevel>(10);
            var chunkPresets = new List<RtChunkPreset>();
            var uniqueStages = new HashSet<string>();

            for (int bank = 0; bank < 2; bank++)
            {
                int partTable = ReadU16(cpu1, 1 + bank * 2) - 0x6000;
                int enPartTable = ReadU16(cpu2, 26800 + bank * 2) - 0x8000;
                int objPartTable = ReadU16(enemyRom, 27130 + bank * 2) - 0x8000;

                for (int p = 0; p < 5; p++)
                {
                    int lvlNum = bank * 5 + p + 1;
                    int geoOff = ReadU16(cpu1, partTable + 1 + p * 2) - 0x6000;
                    int width = cpu1[geoOff];
                    int height = cpu1[geoOff + 1];
                    byte bank0x80 = cpu1[geoOff + 2];

                    var chunks = new RtChunkCell[width, height];
                    int ptrIndex = geoOff + 13;

                    for (int b = 0; b < height; b++)
                    {
                        // Geometry pointers are stored bottom row first, so row b of the grid
                        // comes from table row height-1-b.
                        int chainRow = height - 1 - b;
                        for (int a = 0; a < width; a++)
                        {
                            int idx = chainRow * width + a;
                            int scrAddr = ReadU16(cpu1, ptrIndex + idx * 2) - 0x6000;
                            int layersCount = cpu1[scrAddr];

                            var cell = new RtChunkCell();
                            // The signature joins the tile bank and each layer's tile-table
                            // offset; screens with the same signature yield one preset, the first
                            // one met.
                            var sig = new StringBuilder();
                            sig.Append(bank0x80).Append(':');

                            for (int l = 0; l < 3; l++)
                            {
                                // Layers beyond layersCount keep the cell's default ids.
                                if (l < layersCount)
                                {
                                    ushort tileOff = ReadU16(cpu1, scrAddr + 1 + l * 2);
                                    sig.Append(tileOff.ToString("X4")).Append('-');
                                    for (int ty = 0; ty < 8; ty++)
                                    {
                                        for (int tx = 0; tx < 8; tx++)
                                        {
                                            ushort tileRef = ReadU16(tileBanks[l], tileOff + (ty * 8 + tx) * 2);
                                            cell.MetatileIds[l, tx, ty] = offsetMaps[l][tileRef];
                                        }
                                    }
                                }
                            }
                            chunks[a, b] = cell;

                            string sigStr = sig.ToString();
                            if (uniqueStages.Add(sigStr))
                            {
                                var preset = new RtChunkPreset
                                {
                                    Name = $"Nível {lvlNum} — Tela ({a},{b})",
                                    SourceLevel = lvlNum,
                                    SourceChunkX = a,
                                    SourceChunkY = b,
                                    TileBank = bank0x80
                                };
                                for (int ty = 0; ty < 8; ty++)
                                {
                                    for (int tx = 0; tx < 8; tx++)
                                    {
                                        preset.Layer0[tx, ty] = cell.MetatileIds[0, tx, ty];
                                        preset.Layer1[tx, ty] = cell.MetatileIds[1, tx, ty];
                                        preset.Layer2[tx, ty] = cell.MetatileIds[2, tx, ty];
                                    }
                                }
                                chunkPresets.Add(preset);
                            }
                        }
                    }

                    var enemyList = new List<RtEnemy>();
                    ushort enPtrTableOffset = ReadU16(cpu2, enPartTable + p * 2);
                    // The enemy pointer is an address with a 0x6000 base inside a bank that starts
                    // at file offset 0x4000; 0x6100 maps to 0x4100.
                    int absEnPtrTable = 0x4000 + (enPtrTableOffset - 0x6000);

                    for (int b = 0; b < height; b++)
                    {
                        int chainRow = b;
                        for (int a = 0; a < width; a++)
                        {
                            // Enemy chunk maps are row-major with row 0 at the top of the read
                            // order (chainRow = b), unlike the geometry map above which is read
                            // bottom-up; WorldY therefore uses b directly.
                            int chunkIdx = chainRow * width + a;
                            ushort addrInBankA = ReadU16(enemiesRom, absEnPtrTable + (chunkIdx * 2));
                            int absEnBlocksAddr = 0x4000 + (addrInBankA - 0x6000);
                            int numRecords = enemiesRom[absEnBlocksAddr];

                            for (int rec = 0; rec < numRecords; rec++)
                            {
                                int absRec = absEnBlocksAddr + 1 + (rec * 7);
                                enemyList.Add(new RtEnemy
                                {
                                    Type = enemiesRom[absRec],
                                    InitState = enemiesRom[absRec + 1],
                                    Param2 = enemiesRom[absRec + 2],
                                    Param3 = enemiesRom[absRec + 3],
                                    FloorPlane = enemiesRom[absRec + 4],
                                    WorldX = a * 256 + enemiesRom[absRec + 5],
                                    WorldY = chainRow * 256 + enemiesRom[absRec + 6]
                                });
                            }
                        }
                    }

                    var objList = new List<RtObject>();
                    int objPtrTableOffset = ReadU16(enemyRom, objPartTable + p * 2) - 0x8000;

                    for (int b = 0; b < height; b++)
                    {
                        int chainRow = b;
                        for (int a = 0; a < width; a++)
                        {
                            int chunkIdx = chainRow * width + a;
                            int addrInBankA = ReadU16(enemyRom, objPtrTableOffset + (chunkIdx * 2)) - 0x8000;
                            int numRecords = enemyRom[addrInBankA];
                            for (int rec = 0; rec < numRecords; rec++)
                            {
                                int absRec = addrInBankA + 1 + (rec * 5);
                                objList.Add(new RtObject
                                {
                                    Type = enemyRom[absRec],
                                    Subtype = enemyRom[absRec + 1],
                                    FloorPlane = enemyRom[absRec + 2],
                                    WorldX = a * 256 + enemyRom[absRec + 3],
                                    WorldY = chainRow * 256 + enemyRom[absRec + 4]
                                });
                            }
                        }
                    }

                    levels.Add(new RtLevel
                    {
                        LevelNumber = lvlNum,
                        WidthChunks = width,
                        HeightChunks = height,
                        TileBank = bank0x80,
                        StartChunkX = cpu1[geoOff + 3],
                        StartChunkY = cpu1[geoOff + 4],
                        CheckpointChunkX = cpu1[geoOff + 5],
                        CheckpointChunkY = cpu1[geoOff + 6],
                        EndChunkX = cpu1[geoOff + 7],
                        EndChunkY = cpu1[geoOff + 8],
                        ScrollSpeedBytes = new byte[] { cpu1[geoOff + 9], cpu1[geoOff + 10], cpu1[geoOff + 11], cpu1[geoOff + 12] },
                        Chunks = chunks,
                        Enemies = enemyList,
                        Objects = objList
                    });
                }
            }

            return new RtProject
            {
                LoadInfo = romLoad,
                Gfx = gfx,
                Levels = levels,
                MetatileLibraries = metatileLibraries,
                ChunkPresets = chunkPresets
            };
        }

        // SKELETON ONLY (to be replaced)
        public static RomSpaceStats SerializeProjectToRoms(RtProject project, bool isTestOnly) => new RomSpaceStats();

        /// <summary>
        /// Packs all ten levels' enemies into sub3 at bankOffset: first ten per-level chunk pointer
        /// maps, then a shared empty record, then deduplicated per-chunk records. Pointers are
        /// stored as 0x6000 + bank-relative offset. Throws when the pools are exhausted, leaving
        /// sub3 and cpu2 partly written.
        /// </summary>
        private static int PackEnemiesIntoBank(IReadOnlyList<RtLevel> levels, byte[] sub3, int bankOffset, byte[] cpu2, int ptrTableOffsetInCpu2)
        {
            // With bankOffset 0x4000 the range 0x183C..0x19E4 is skipped and never written, so
            // packing uses two pools instead of one full 0x2000-byte bank.
            bool isCpu2 = (bankOffset == 0x4000);
            (int str, int end)[] pools = isCpu2
                ? new[] { (0x0000, 0x183C), (0x19E4, 0x2000) }
                : new[] { (0x0000, 0x2000) };

            int[] allocated = new int[10];
            var recordDict = new Dictionary<string, ushort>(StringComparer.Ordinal);
            int poolIdx = 0;
            int cursor = pools[0].str;
            int totalUsed = 0;

            int Alloc(int len)
            {
                while (poolIdx < pools.Length)
                {
                    if (cursor + len <= pools[poolIdx].end)
                    {
                        int res = cursor;
                        cursor += len;
                        totalUsed += len;
                        return res;
                    }
                    // The pool cannot fit this record, so the unused tail is filled with 0xFF
                    // before moving to the next pool; a record is never split across pools, and
                    // running out of pools throws, so nothing is written past the last pool end.
                    sub3.AsSpan(bankOffset + cursor, pools[poolIdx].end - cursor).Fill(0xFF);
                    if (++poolIdx < pools.Length) cursor = pools[poolIdx].str;
                }
                throw new InvalidOperationException("Espaço da ROM de Inimigos (rt3_3.12d) esgotado! Remova alguns inimigos antes de salvar.");
            }

            for (int i = 0; i < 10; i++)
            {
                // Two bytes per chunk; a 3x2 level takes 12 bytes of pointers.
                int mapSize = levels[i].WidthChunks * levels[i].HeightChunks * 2;
                allocated[i] = Alloc(mapSize);
                WriteU16(cpu2, ptrTableOffsetInCpu2 + i * 2, (ushort)(0x6000 + allocated[i]));
            }

            // One zero-count record is shared by every chunk with no enemies, keyed "00" so an
            // identical hex signature never allocates a second copy.
            int cellPropOff = Alloc(1);
            sub3[bankOffset + cellPropOff] = 0x00;
            ushort emptyPropOff = (ushort)(0x6000 + cellPropOff);
            recordDict["00"] = emptyPropOff;

            for (int lvlIdx = 0; lvlIdx < 10; lvlIdx++)
            {
                var lvl = levels[lvlIdx];
                var chunkEnemies = new List<RtEnemy>[lvl.WidthChunks, lvl.HeightChunks];

                foreach (var en in lvl.Enemies)
                {
                    // Enemies outside the map are clamped to the nearest edge chunk rather than
                    // dropped.
                    int cx = Math.Clamp(en.WorldX / 256, 0, lvl.WidthChunks - 1);
                    int cy = Math.Clamp(en.WorldY / 256, 0, lvl.HeightChunks - 1);
                    chunkEnemies[cx, cy] ??= new();
                    chunkEnemies[cx, cy].Add(en);
                }

                int mapBase = allocated[lvlIdx];
                for (int row = 0; row < lvl.HeightChunks; row++)
                {
                    for (int col = 0; col < lvl.WidthChunks; col++)
                    {
                        var elist = chunkEnemies[col, row];
                        ushort recAddr;
                        if (elist == null || elist.Count == 0)
                        {
                            recAddr = emptyPropOff;
                        }
                        else
                        {
                            // At most 32 enemies per chunk are written; extras are silently
                            // discarded. The count byte is the first byte of the record, 7 bytes
                            // per enemy follow.
                            int count = Math.Min(elist.Count, 32);
                            var recData = new byte[1 + count * 7];
                            recData[0] = (byte)count;
                            for (int e = 0; e < count; e++)
                            {
                                var en = elist[e];
                                int base_ = 1 + e * 7;
                                recData[base_] = en.Type;
                                recData[base_ + 1] = en.InitState;
                                recData[base_ + 2] = en.Param2;
                                recData[base_ + 3] = en.Param3;
                                recData[base_ + 4] = en.FloorPlane;
                                // Only the low byte is stored because the chunk supplies the high
                                // part; WorldX 700 stores 700 & 0xFF = 188 in chunk 2.
                                recData[base_ + 5] = (byte)(Math.Clamp(en.WorldX, 0, lvl.PixelWidth - 1) & 0xFF);
                                recData[base_ + 6] = (byte)(Math.Clamp(en.WorldY, 0, lvl.PixelHeight - 1) & 0xFF);
                            }
                            // Identical records across chunks and levels share one copy; the hex
                            // string of the full record is the key.
                            string sigVal = Convert.ToHexString(recData);
                            if (!recordDict.TryGetValue(sigVal, out recAddr))
                            {
                                int recLen = recData.Length;
                                int rOff = Alloc(recLen);
                                recData.CopyTo(sub3.AsSpan(bankOffset + rOff, recLen));
                                recAddr = (ushort)(0x6000 + rOff);
                                recordDict[sigVal] = recAddr;
                            }
                        }
                        WriteU16(sub3, bankOffset + mapBase + (row * lvl.WidthChunks + col) * 2, recAddr);
                    }
                }
            }

            // After packing, every remaining byte of every pool is set to 0xFF so leftovers from
            // the previous contents do not remain.
            while (poolIdx < pools.Length)
            {
                if (cursor < pools[poolIdx].end)
                    sub3.AsSpan(bankOffset + cursor, pools[poolIdx].end - cursor).Fill(0xFF);
                if (++poolIdx < pools.Length) cursor = pools[poolIdx].str;
            }

            return totalUsed;
        }

        /// <summary>
        /// Same scheme as the enemy packer, but in cpu1 with 0x8000-based pointers, 5-byte records
        /// and at most 31 objects per chunk. The gap 0x7380..0x73EB is never written.
        /// </summary>
        private static int PackObjectsIntoCpu1(IReadOnlyList<RtLevel> levels, byte[] cpu1)
        {
            int[] allocated = new int[10];
            var recordDict = new Dictionary<string, ushort>(StringComparer.Ordinal);
            (int str, int end)[] pools = new[] { (0x6A12, 0x7380), (0x73EB, 0x7FEF) };
            int poolIdx = 0;
            int cursor = pools[0].str;
            int totalUsed = 0;

            int Alloc(int len)
            {
                while (poolIdx < pools.Length)
                {
                    if (cursor + len <= pools[poolIdx].end)
                    {
                        int res = cursor;
                        cursor += len;
                        totalUsed += len;
                        return res;
                    }
                    cpu1.AsSpan(cursor, pools[poolIdx].end - cursor).Fill(0xFF);
                    if (++poolIdx < pools.Length) cursor = pools[poolIdx].str;
                }
                throw new InvalidOperationException("Espaço da ROM de Objetos (rt3_1b.9c) esgotado! Remova alguns objetos antes de salvar.");
            }

            // These two words point to where the per-level pointer slots begin, 0x69FE for levels
            // 1-5 and 0x6A08 for levels 6-10, each read with a 0x8000 base.
            WriteU16(cpu1, 0x69FA, 0xE9FE);
            WriteU16(cpu1, 0x69FC, 0xEA08);

            for (int i = 0; i < 10; i++)
            {
                int mapSize = levels[i].WidthChunks * levels[i].HeightChunks * 2;
                allocated[i] = Alloc(mapSize);
                // Slots are split into two five-entry tables matching the two banks read at load
                // time.
                int ptrSlot = i < 5 ? 0x69FE + i * 2 : 0x6A08 + (i - 5) * 2;
                WriteU16(cpu1, ptrSlot, (ushort)(0x8000 + allocated[i]));
            }

            int cellPropOff = Alloc(1);
            cpu1[cellPropOff] = 0x00;
            ushort emptyPropOff = (ushort)(0x8000 + cellPropOff);
            recordDict["00"] = emptyPropOff;

            for (int lvlIdx = 0; lvlIdx < 10; lvlIdx++)
            {
                var lvl = levels[lvlIdx];
                var chunkObjects = new List<RtObject>[lvl.WidthChunks, lvl.HeightChunks];

                foreach (var ob in lvl.Objects)
                {
                    int cx = Math.Clamp(ob.WorldX / 256, 0, lvl.WidthChunks - 1);
                    int cy = Math.Clamp(ob.WorldY / 256, 0, lvl.HeightChunks - 1);
                    chunkObjects[cx, cy] ??= new();
                    chunkObjects[cx, cy].Add(ob);
                }

                int mapBase = allocated[lvlIdx];
                for (int row = 0; row < lvl.HeightChunks; row++)
                {
                    for (int col = 0; col < lvl.WidthChunks; col++)
                    {
                        var olist = chunkObjects[col, row];
                        ushort recAddr;
                        if (olist == null || olist.Count == 0)
                        {
                            recAddr = emptyPropOff;
                        }
                        else
                        {
                            int count = Math.Min(olist.Count, 31);
                            var recData = new byte[1 + count * 5];
                            recData[0] = (byte)count;
                            for (int o = 0; o < count; o++)
                            {
                                var ob = olist[o];
                                int base_ = 1 + o * 5;
                                recData[base_] = ob.Type;
                                recData[base_ + 1] = ob.Subtype;
                                recData[base_ + 2] = ob.FloorPlane;
                                recData[base_ + 3] = (byte)(Math.Clamp(ob.WorldX, 0, lvl.PixelWidth - 1) & 0xFF);
                                recData[base_ + 4] = (byte)(Math.Clamp(ob.WorldY, 0, lvl.PixelHeight - 1) & 0xFF);
                            }
                            string sigVal = Convert.ToHexString(recData);
                            if (!recordDict.TryGetValue(sigVal, out recAddr))
                            {
                                int recLen = recData.Length;
                                int rOff = Alloc(recLen);
                                recData.CopyTo(cpu1.AsSpan(rOff, recLen));
                                recAddr = (ushort)(0x8000 + rOff);
                                recordDict[sigVal] = recAddr;
                            }
                        }
                        WriteU16(cpu1, mapBase + (row * lvl.WidthChunks + col) * 2, recAddr);
                    }
                }
            }

            while (poolIdx < pools.Length)
            {
                if (cursor < pools[poolIdx].end)
                    cpu1.AsSpan(cursor, pools[poolIdx].end - cursor).Fill(0xFF);
                if (++poolIdx < pools.Length) cursor = pools[poolIdx].str;
            }

            return totalUsed;
        }
    }
}
