/*
 * Reads ten levels and a demo level from a set of ROM images into an RtProject, and writes an
 * edited project back. LoadProject follows each level header in rt3_20.m1 to its screen pointers
 * and per-layer tile tables. It builds one metatile library per layer from every distinct 32-byte
 * block referenced, and reads per-chunk enemy and object records from the other ROMs.
 * SerializeProjectToRoms runs that path in reverse on cloned arrays, reusing unchanged tables and
 * placing new data in free runs, then calls PackEnemiesIntoBank and PackObjectsIntoCpu1, which
 * rebuild their pointer maps and deduplicated record pools from scratch. Pointers are big-endian
 * 16-bit values biased by 0x6000 or 0x8000, and subtraction turns them into array offsets.
 */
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

        /// <summary>
        /// Inverse of ReadU16: the high byte goes first, so 0x63C4 becomes 0x63 at off and 0xC4 at
        /// off + 1.
        /// </summary>
        private static void WriteU16(Span<byte> buf, int off, ushort val)
        {
            buf[off] = (byte)(val >> 8);
            buf[off + 1] = (byte)(val & 0xFF);
        }

        /// <summary>
        /// Every ROM name used below must be present in RomFiles, or the dictionary indexer throws.
        /// The geometry is walked twice: the first pass gathers every tile reference so that
        /// metatile IDs exist before the second pass maps screens to those IDs.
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

            // One metatile list and one raw-offset-to-ID map per layer; indices 0..2 follow the
            // order of tileBanks.
            var metatileLibraries = new List<RtMetatile>[] { new(), new(), new() };
            var offsetMaps = new Dictionary<ushort, int>[]
            {
                new(), new(), new()
            };

            var geometryOffsets = new List<int>();
            for (int bank = 0; bank < 2; bank++)
            {
                // Bytes 1..4 of rt3_20.m1 hold two part-table pointers, one per bank, and each
                // part table has one leading byte followed by five level-header pointers. Example:
                // a stored 0x6210 becomes array offset 0x210.
                int partTable = ReadU16(cpu1, 1 + bank * 2) - 0x6000;
                for (int i = 0; i < 5; i++)
                {
                    geometryOffsets.Add(ReadU16(cpu1, partTable + 1 + i * 2) - 0x6000);
                }
            }
            // This entry gives IDs to metatiles used only by demo screens; the demo is never
            // turned into an RtLevel.
            geometryOffsets.Add(947); // Demo Mode Level

            var rawOffsetsSets = new SortedSet<ushort>[] { new(), new(), new() };
            foreach (int geoOff in geometryOffsets)
            {
                // Header layout: width and height in chunks at bytes 0 and 1, and the screen
                // pointer table from byte 13 with width*height entries.
                int w = cpu1[geoOff];
                int h = cpu1[geoOff + 1];
                int ptrTable = geoOff + 13;

                for (int idx = 0; idx < w * h; idx++)
                {
                    int scrAddr = ReadU16(cpu1, ptrTable + idx * 2) - 0x6000;
                    // A screen descriptor is a layer count followed by one table offset per layer.
                    // Table offsets are plain indices into the layer ROM and are not biased like
                    // screen pointers, and layers past the third are ignored.
                    int layersCount = cpu1[scrAddr];
                    for (int layer = 0; layer < layersCount && layer < 3; layer++)
                    {
                        ushort tileOff = ReadU16(cpu1, scrAddr + 1 + layer * 2);
                        // A tile table is 64 big-endian entries (8×8, 128 bytes), and each entry
                        // is the offset of a 32-byte metatile in the same layer ROM.
                        for (int i = 0; i < 64; i++)
                        {
                            ushort tileRef = ReadU16(tileBanks[layer], tileOff + i * 2);
                            // The SortedSet drops duplicates and yields offsets in ascending
                            // order, so IDs below follow ROM position: the lowest referenced
                            // offset gets ID 0.
                            rawOffsetsSets[layer].Add(tileRef);
                        }
                    }
                }
            }

            for (int layer = 0; layer < 3; layer++)
            {
                foreach (var rawOff in rawOffsetsSets[layer])
                {
                    // IDs are dense and equal to the list index, which the save relies on when it
                    // indexes metaOffsets by ID.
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
            // A key is the tile bank plus each layer's table offset. The first screen seen with a
            // key becomes a preset, so screens with identical tables, even in different levels,
            // yield one preset.
            var uniqueStages = new HashSet<string>();

            for (int bank = 0; bank < 2; bank++)
            {
                int partTable = ReadU16(cpu1, 1 + bank * 2) - 0x6000;
                // The enemy and object part tables sit at fixed offsets in their own ROMs and are
                // 0x8000-biased; entry p of each is level p's pointer table.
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
                        // Rows are flipped, so the pointer table's last row lands in Chunks[*, 0].
                        // Example: width 4, height 3, b = 0 and a = 1 give chainRow 2 and idx 9.
                        int chainRow = height - 1 - b;
                        for (int a = 0; a < width; a++)
                        {
                            int idx = chainRow * width + a;
                            int scrAddr = ReadU16(cpu1, ptrIndex + idx * 2) - 0x6000;
                            int layersCount = cpu1[scrAddr];

                            var cell = new RtChunkCell();
                            var sig = new StringBuilder();
                            sig.Append(bank0x80).Append(':');

                            for (int l = 0; l < 3; l++)
                            {
                                if (l < layersCount)
                                {
                                    ushort tileOff = ReadU16(cpu1, scrAddr + 1 + l * 2);
                                    sig.Append(tileOff.ToString("X4")).Append('-');
                                    for (int ty = 0; ty < 8; ty++)
                                    {
                                        for (int tx = 0; tx < 8; tx++)
                                        {
                                            ushort tileRef = ReadU16(tileBanks[l], tileOff + (ty * 8 + tx) * 2);
                                            // Every tileRef here was added to offsetMaps by the
                                            // first pass, which visited the same screens and
                                            // layers. Layers at or past layersCount are left as
                                            // RtChunkCell initialises them.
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
                                        // The preset receives copies of the ID values, so later
                                        // edits to the level's cell leave the preset as it is.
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
                    // The pointer is 0x6000-based, but the bank sits at array offset 0x4000 of
                    // rt3_3.12d, so 0x6123 maps to 0x4123.
                    int absEnPtrTable = 0x4000 + (enPtrTableOffset - 0x6000);

                    for (int b = 0; b < height; b++)
                    {
                        // Unlike the geometry, enemy and object maps are read without flipping
                        // rows, so map row b gives WorldY in the 256-pixel band of row b, the same
                        // b used to index Chunks.
                        int chainRow = b;
                        for (int a = 0; a < width; a++)
                        {
                            int chunkIdx = chainRow * width + a;
                            ushort addrInBankA = ReadU16(enemiesRom, absEnPtrTable + (chunkIdx * 2));
                            int absEnBlocksAddr = 0x4000 + (addrInBankA - 0x6000);
                            // Each chunk's block is a count byte followed by that many 7-byte
                            // records. A position is the chunk origin plus a byte offset: chunk
                            // (2,1) with bytes 0x10 and 0x20 gives WorldX 528 and WorldY 288.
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
                    // Object tables and records both live in rt3_1b.9c, and all their pointers
                    // carry the 0x8000 bias.
                    int objPtrTableOffset = ReadU16(enemyRom, objPartTable + p * 2) - 0x8000;

                    for (int b = 0; b < height; b++)
                    {
                        int chainRow = b;
                        for (int a = 0; a < width; a++)
                        {
                            int chunkIdx = chainRow * width + a;
                            int addrInBankA = ReadU16(enemyRom, objPtrTableOffset + (chunkIdx * 2)) - 0x8000;
                            // Same block layout as the enemies, but each record is 5 bytes and has
                            // no InitState or parameter bytes.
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

                    // Header bytes 2..12 are taken as they stand and the save writes the same
                    // bytes back; the save never writes width and height.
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

        /// <summary>
        /// Writes everything a user can edit back in the layout LoadProject reads: level headers,
        /// metatiles (edited ones at their offset, new ones in free room of their layer ROM), a tile
        /// table for every screen layer whose blocks no table holds yet, the screens of the ten
        /// levels and the demo level in the descriptor pool of rt3_20.m1 (964..0x2000), enemies
        /// (also the second difficulty's set when SyncEnemiesToBothDifficulties is on), objects, and
        /// the checksum of each 6809 program ROM that changed. Free room in a layer ROM is any run
        /// of 0xFF bytes outside the tables and metatiles still in use. All writing goes to copies:
        /// with isTestOnly only the figures come back; otherwise the copies are copied into
        /// LoadInfo.RomFiles and new metatiles take their offsets once everything fitted, so a
        /// throw (InvalidOperationException naming the pool or ROM that is full) changes nothing.
        /// </summary>
        public static RomSpaceStats SerializeProjectToRoms(RtProject project, bool isTestOnly)
        {
            var romFiles = project.LoadInfo.RomFiles;
            string[] layerRomNames = { "rt1_17.f1", "rt1_18.h1", "rt3_19.k1" };
            var work = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            // Every ROM the save touches is cloned here, and nothing below writes to romFiles
            // until the final commit.
            foreach (string name in layerRomNames.Concat(new[] { "rt3_20.m1", "rt3_1b.9c", "rt3_2b.12c", "rt3_3.12d" }))
                work[name] = (byte[])romFiles[name].Clone();

            byte[] cpu1 = work["rt3_20.m1"];
            byte[][] tileBanks = layerRomNames.Select(n => work[n]).ToArray();
            byte[] enemyRom = work["rt3_1b.9c"];
            byte[] cpu2 = work["rt3_2b.12c"];
            byte[] enemiesRom = work["rt3_3.12d"];

            var geometryOffsets = new List<int>();
            for (int bank = 0; bank < 2; bank++)
            {
                int partTable = ReadU16(cpu1, 1 + bank * 2) - 0x6000;
                for (int i = 0; i < 5; i++)
                    geometryOffsets.Add(ReadU16(cpu1, partTable + 1 + i * 2) - 0x6000);
            }
            geometryOffsets.Add(947); // Demo Mode Level: as telas voltam ao pool tal como estão

            // Offset de cada metatile na sua ROM de camada; os novos (0xFFFF) recebem lugar mais abaixo.
            ushort[][] metaOffsets = project.MetatileLibraries.Select(lib => lib.Select(m => m.OriginalRomOffset).ToArray()).ToArray();
            // Bytes que não podem ser reutilizados: tabelas e metatiles em uso, e o que este save escrever.
            bool[][] reserved = tileBanks.Select(rom => new bool[rom.Length]).ToArray();
            // Tabelas em uso por conteúdo (hex), para que uma tela com os mesmos blocos partilhe a tabela.
            var tablesBySig = new[] { new Dictionary<string, ushort>(), new Dictionary<string, ushort>(), new Dictionary<string, ushort>() };
            // One entry per screen of all eleven geometries: where its pointer sits in cpu1 and
            // the descriptor to put in the pool. These desc arrays are the same objects held by
            // pendingTables, so table offsets filled in later end up here too.
            var screens = new List<(int ptrOff, byte[] desc)>();
            // Layers whose tile table must be rebuilt, with the metatile IDs it should hold. They
            // are resolved only after every metatile has its final offset.
            var pendingTables = new List<(byte[] desc, int layer, int[] ids)>();

            for (int g = 0; g < geometryOffsets.Count; g++)
            {
                int geoOff = geometryOffsets[g];
                int width = cpu1[geoOff];
                int height = cpu1[geoOff + 1];
                for (int idx = 0; idx < width * height; idx++)
                {
                    int scrAddr = ReadU16(cpu1, geoOff + 13 + idx * 2) - 0x6000;
                    int layersCount = cpu1[scrAddr];
                    // Telas dos níveis são sempre reescritas com três camadas; as do demo são copiadas.
                    byte[] desc = g < 10 ? new byte[] { 3, 0, 0, 0, 0, 0, 0 } : cpu1.AsSpan(scrAddr, 1 + layersCount * 2).ToArray();
                    screens.Add((geoOff + 13 + idx * 2, desc));

                    for (int l = 0; l < 3; l++)
                    {
                        // For the ten levels, a layer is kept when the screen already has it and
                        // each of its 64 current entries equals the present offset of the metatile
                        // with that ID. For the demo only the first test applies, so every layer a
                        // demo screen has is reused as is.
                        bool kept = l < layersCount;
                        ushort tileOff = kept ? ReadU16(cpu1, scrAddr + 1 + l * 2) : (ushort)0;
                        int[] ids = new int[64];
                        if (g < 10)
                        {
                            // Mesma ordem de linhas que LoadProject: a tabela de ponteiros começa pela linha de baixo.
                            var cell = project.Levels[g].Chunks[idx % width, height - 1 - idx / width];
                            for (int i = 0; i < 64; i++)
                            {
                                // ids run row by row, i = ty * 8 + tx, which is the entry order
                                // LoadProject reads.
                                ids[i] = cell.MetatileIds[l, i % 8, i / 8];
                                kept = kept && ReadU16(tileBanks[l], tileOff + i * 2) == metaOffsets[l][ids[i]];
                            }
                        }
                        if (kept)
                        {
                            // Tela que ninguém mudou: mantém a tabela, que fica reservada.
                            if (g < 10) WriteU16(desc, 1 + l * 2, tileOff);
                            reserved[l].AsSpan(tileOff, 128).Fill(true);
                            // Registering a kept table by its hex content lets a pending table
                            // with identical entries point to it instead of taking 128 new bytes.
                            tablesBySig[l][Convert.ToHexString(tileBanks[l], tileOff, 128)] = tileOff;
                        }
                        else if (g < 10)
                        {
                            pendingTables.Add((desc, l, ids));
                        }
                    }
                }
            }

            // First-fit scan for len consecutive 0xFF bytes that are not reserved; the block is
            // marked reserved before its start is returned. Example: if the run reaches 32 at i =
            // 0x1F3F, the block is 0x1F20..0x1F3F. It relies on reserved already covering every
            // kept table and existing metatile.
            int AllocInLayer(int layer, int len)
            {
                byte[] rom = tileBanks[layer];
                for (int i = 0, run = 0; i < rom.Length; i++)
                {
                    run = rom[i] == 0xFF && !reserved[layer][i] ? run + 1 : 0;
                    if (run == len)
                    {
                        reserved[layer].AsSpan(i - len + 1, len).Fill(true);
                        return i - len + 1;
                    }
                }
                throw new InvalidOperationException($"Espaço da ROM de Cenário da Camada {layer} ({layerRomNames[layer]}) esgotado! Reutilize blocos ou telas existentes antes de salvar.");
            }

            // Every existing metatile is reserved before any allocation, so no new metatile or
            // table can land on one.
            for (int l = 0; l < 3; l++)
            {
                foreach (ushort off in metaOffsets[l])
                    if (off != 0xFFFF) reserved[l].AsSpan(off, 32).Fill(true);
            }
            for (int l = 0; l < 3; l++)
            {
                var lib = project.MetatileLibraries[l];
                for (int i = 0; i < lib.Count; i++)
                {
                    // Metatiles editados voltam ao seu offset; os novos vão para espaço livre da camada.
                    if (metaOffsets[l][i] == 0xFFFF) metaOffsets[l][i] = (ushort)AllocInLayer(l, 32);
                    // Every metatile is rewritten, edited or not; unchanged ones simply get the
                    // same bytes again.
                    lib[i].RawBytes.CopyTo(tileBanks[l], metaOffsets[l][i]);
                }
            }

            // This must run after all metatile offsets are final, because a table's content is
            // those offsets. Identical pending tables collapse onto one copy through tablesBySig.
            foreach (var (desc, l, ids) in pendingTables)
            {
                var table = new byte[128];
                for (int i = 0; i < 64; i++) WriteU16(table, i * 2, metaOffsets[l][ids[i]]);
                string sig = Convert.ToHexString(table);
                if (!tablesBySig[l].TryGetValue(sig, out ushort tileOff))
                {
                    tileOff = (ushort)AllocInLayer(l, 128);
                    table.CopyTo(tileBanks[l], tileOff);
                    tablesBySig[l][sig] = tileOff;
                }
                // Writes into the desc shared with screens, completing that descriptor before the
                // pool is built.
                WriteU16(desc, 1 + l * 2, tileOff);
            }

            // Pool de descritores reescrito de 964 até 0x2000; telas iguais partilham uma cópia.
            var descBySig = new Dictionary<string, ushort>(StringComparer.Ordinal);
            // Descriptors are placed from 964 upward. A level screen takes 7 bytes (count 3 plus
            // three offsets) and a demo screen 1 + 2 per layer. Example: the first descriptor goes
            // at 964 with pointer 0x6000 + 964 = 0x63C4, and the next unique one starts at 971.
            int descCursor = 964;
            foreach (var (ptrOff, desc) in screens)
            {
                string sig = Convert.ToHexString(desc);
                if (!descBySig.TryGetValue(sig, out ushort scrPtr))
                {
                    if (descCursor + desc.Length > 0x2000)
                        throw new InvalidOperationException("Espaço de Telas da ROM de Níveis (rt3_20.m1) esgotado! Reutilize telas existentes antes de salvar.");
                    desc.CopyTo(cpu1, descCursor);
                    scrPtr = (ushort)(0x6000 + descCursor);
                    descBySig[sig] = scrPtr;
                    descCursor += desc.Length;
                }
                // Each screen's pointer in its level header is rewritten, whether its descriptor
                // is new or shared.
                WriteU16(cpu1, ptrOff, scrPtr);
            }
            // Everything past the last descriptor up to 0x2000 is set to 0xFF, so no bytes of the
            // previous layout remain in the pool.
            cpu1.AsSpan(descCursor, 0x2000 - descCursor).Fill(0xFF);

            // Only header bytes 2..12 are written. Width and height stay as the ROM has them, and
            // the loop above indexes each level's Chunks with those dimensions.
            for (int i = 0; i < 10; i++)
            {
                var lvl = project.Levels[i];
                int geoOff = geometryOffsets[i];
                cpu1[geoOff + 2] = lvl.TileBank;
                cpu1[geoOff + 3] = lvl.StartChunkX;
                cpu1[geoOff + 4] = lvl.StartChunkY;
                cpu1[geoOff + 5] = lvl.CheckpointChunkX;
                cpu1[geoOff + 6] = lvl.CheckpointChunkY;
                cpu1[geoOff + 7] = lvl.EndChunkX;
                cpu1[geoOff + 8] = lvl.EndChunkY;
                Array.Copy(lvl.ScrollSpeedBytes, 0, cpu1, geoOff + 9, 4);
            }

            // The first difficulty's set goes into the bank at 0x4000 of rt3_3.12d, and its ten
            // level pointers are written from the table address stored at 26800 in rt3_2b.12c.
            int enemyUsed = PackEnemiesIntoBank(project.Levels, enemiesRom, 0x4000, cpu2, ReadU16(cpu2, 26800) - 0x8000);
            // Segundo conjunto de dificuldade (banco 0x6000): só com a sincronização ligada.
            if (project.SyncEnemiesToBothDifficulties)
                PackEnemiesIntoBank(project.Levels, enemiesRom, 0x6000, cpu2, ReadU16(cpu2, 26804) - 0x8000);
            // Objects are rebuilt inside the rt3_1b.9c copy, and the returned byte counts feed the
            // stats below.
            int objectUsed = PackObjectsIntoCpu1(project.Levels, enemyRom);

            foreach (string name in new[] { "rt3_1b.9c", "rt3_2b.12c" })
            {
                // A checksum is recomputed only for a ROM whose bytes now differ from the loaded
                // array.
                if (!work[name].AsSpan().SequenceEqual(romFiles[name]))
                    RomValidator.Fix6809RomChecksum(work[name]);
            }

            // Tabelas de 128 bytes que ainda cabem nas sequências livres de cada ROM de camada.
            var freeSlots = new int[3];
            // Counts whole, non-overlapping 128-byte slots: because run resets after each slot, a
            // free run of 300 bytes gives 2.
            for (int l = 0; l < 3; l++)
            {
                for (int i = 0, run = 0; i < tileBanks[l].Length; i++)
                {
                    run = tileBanks[l][i] == 0xFF && !reserved[l][i] ? run + 1 : 0;
                    if (run == 128) { freeSlots[l]++; run = 0; }
                }
            }

            // A test run returns the same figures, and throws in the same cases, but leaves
            // romFiles and the metatile offsets untouched.
            if (!isTestOnly)
            {
                // Tudo coube: as cópias entram nos arrays carregados (que o GraphicsDecoder também referencia).
                foreach (var kv in work) kv.Value.CopyTo(romFiles[kv.Key], 0);
                for (int l = 0; l < 3; l++)
                {
                    // New metatiles now carry the offset they were written to, so the next save
                    // treats them as existing ones.
                    for (int i = 0; i < metaOffsets[l].Length; i++)
                        project.MetatileLibraries[l][i].OriginalRomOffset = metaOffsets[l][i];
                }
            }

            // DescriptorPoolUsedBytes counts only unique descriptors, since a shared screen does
            // not advance descCursor.
            return new RomSpaceStats
            {
                EnemyBankUsedBytes = enemyUsed,
                ObjectPoolUsedBytes = objectUsed,
                DescriptorPoolUsedBytes = descCursor - 964,
                LayerChunkFreeSlots = freeSlots
            };
        }

        /// <summary>
        /// Rebuilds one enemy set in sub3 at bankOffset. Ten per-level chunk maps come first, then
        /// a shared empty record, then deduplicated per-chunk record blocks, all handed out by a
        /// bump allocator across one or two address ranges. Pointers written into cpu2 and into the
        /// maps are 0x6000 plus the offset within the bank. The return value is the bytes
        /// allocated, not counting pool tails that were skipped.
        /// </summary>
        private static int PackEnemiesIntoBank(IReadOnlyList<RtLevel> levels, byte[] sub3, int bankOffset, byte[] cpu2, int ptrTableOffsetInCpu2)
        {
            // The bank at 0x4000 skips the range 0x183C..0x19E4; the other bank uses all of
            // 0x0000..0x2000.
            bool isCpu2 = (bankOffset == 0x4000);
            (int str, int end)[] pools = isCpu2
                ? new[] { (0x0000, 0x183C), (0x19E4, 0x2000) }
                : new[] { (0x0000, 0x2000) };

            int[] allocated = new int[10];
            var recordDict = new Dictionary<string, ushort>(StringComparer.Ordinal);
            int poolIdx = 0;
            int cursor = pools[0].str;
            int totalUsed = 0;

            // Returns the next len bytes of the current pool. When they don't fit, that pool's
            // tail is filled with 0xFF and the cursor moves to the next pool. Example: cursor
            // 0x1830 with len 0x10 passes 0x183C, so 0x1830..0x183B become 0xFF and the block
            // starts at 0x19E4. Throws once the last pool is used up.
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
                    sub3.AsSpan(bankOffset + cursor, pools[poolIdx].end - cursor).Fill(0xFF);
                    if (++poolIdx < pools.Length) cursor = pools[poolIdx].str;
                }
                throw new InvalidOperationException("Espaço da ROM de Inimigos (rt3_3.12d) esgotado! Remova alguns inimigos antes de salvar.");
            }

            for (int i = 0; i < 10; i++)
            {
                // A map holds one 16-bit pointer per chunk, so a 4×3 level takes 24 bytes.
                int mapSize = levels[i].WidthChunks * levels[i].HeightChunks * 2;
                allocated[i] = Alloc(mapSize);
                WriteU16(cpu2, ptrTableOffsetInCpu2 + i * 2, (ushort)(0x6000 + allocated[i]));
            }

            // One zero-count block is shared by every empty chunk of every level. Its key "00" is
            // the hex of that single byte, which no non-empty record can produce.
            int cellPropOff = Alloc(1);
            sub3[bankOffset + cellPropOff] = 0x00;
            ushort emptyPropOff = (ushort)(0x6000 + cellPropOff);
            recordDict["00"] = emptyPropOff;

            for (int lvlIdx = 0; lvlIdx < 10; lvlIdx++)
            {
                var lvl = levels[lvlIdx];
                var chunkEnemies = new List<RtEnemy>[lvl.WidthChunks, lvl.HeightChunks];

                // Each enemy goes to the chunk its world position falls in, clamped to the grid:
                // WorldX 600 gives column 2, and a negative WorldX such as -5 divides to 0.
                foreach (var en in lvl.Enemies)
                {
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
                            // At most 32 enemies per chunk are written, and any later ones in the
                            // list are left out of the ROM.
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
                                // Only the low byte of the clamped position is stored, which is
                                // the offset within the chunk: WorldX 600 is stored as 88 (600 -
                                // 512).
                                recData[base_ + 5] = (byte)(Math.Clamp(en.WorldX, 0, lvl.PixelWidth - 1) & 0xFF);
                                recData[base_ + 6] = (byte)(Math.Clamp(en.WorldY, 0, lvl.PixelHeight - 1) & 0xFF);
                            }
                            // Identical blocks in different chunks or levels share one copy, keyed
                            // by their hex content.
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
                        // Maps are written row by row with row = WorldY / 256, the unflipped order
                        // LoadProject reads.
                        WriteU16(sub3, bankOffset + mapBase + (row * lvl.WidthChunks + col) * 2, recAddr);
                    }
                }
            }

            // Fills the unused tail of the current pool, and every pool not yet reached, with
            // 0xFF, so no old records remain past the last one written.
            while (poolIdx < pools.Length)
            {
                if (cursor < pools[poolIdx].end)
                    sub3.AsSpan(bankOffset + cursor, pools[poolIdx].end - cursor).Fill(0xFF);
                if (++poolIdx < pools.Length) cursor = pools[poolIdx].str;
            }

            return totalUsed;
        }

        /// <summary>
        /// Does for objects what PackEnemiesIntoBank does for enemies, inside the array passed as
        /// cpu1 (rt3_1b.9c in the save): ten maps, a shared empty record, then deduplicated blocks
        /// of 5-byte records in two fixed pools. Addresses are offsets plus 0x8000, and no bank
        /// offset is added.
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

            // Rewrites the two part-table pointers that LoadProject reads at 27130 (0x69FA) and
            // 27132. Minus 0x8000 they give 0x69FE and 0x6A08, the slot bases used just below.
            WriteU16(cpu1, 0x69FA, 0xE9FE);
            WriteU16(cpu1, 0x69FC, 0xEA08);

            for (int i = 0; i < 10; i++)
            {
                int mapSize = levels[i].WidthChunks * levels[i].HeightChunks * 2;
                allocated[i] = Alloc(mapSize);
                // Level indices 0..4 use slots from 0x69FE and 5..9 slots from 0x6A08; level index
                // 7, for example, writes at 0x6A0C.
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
                            // At most 31 objects per chunk are written, and any further ones are
                            // left out of the ROM.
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
                        // mapBase and rOff are already offsets into the array, so no bank offset
                        // is added here.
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
