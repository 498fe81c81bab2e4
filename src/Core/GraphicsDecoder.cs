/*
 * Decodes a dictionary of ROM images into a 512-colour palette, colour lookup tables and pixel pen
 * arrays, then renders level backgrounds, metatile and chunk thumbnails, enemy and object sprites,
 * and layer-2 collision text from them. ReloadFromRoms fills every public array and keeps three
 * CPU images that later calls read pointer tables from, so every render method depends on it
 * having run, which the constructor ensures. Tiles go from a raw code and attribute through
 * ResolveTileCode to 3-bit pens, then through TileColorLut into the palette. Sprites walk frame
 * lists in _sub3, found through tables in _cpu1 and _cpu2, and blit parts from SpritePens through
 * SpriteColorLut. Each result becomes a 32bpp Bitmap through CreateBitmapFromArgb.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RTEditor.Core;

/// <summary>
/// Decodificador e renderizador do hardware de vídeo (ROMs de CPU, tiles, sprites e PROMs de cor).
/// </summary>
public sealed class GraphicsDecoder
{
    /// <summary>
    /// Opaque ARGB colours. Tile paths index this with a TileColorLut byte, so they reach only
    /// entries 0-255. Sprite paths add 256 to a SpriteColorLut byte, so they reach only entries
    /// 256-511.
    /// </summary>
    public readonly int[] MasterPalette512 = new int[512];

    /// <summary>
    /// Maps attr*8+pen, masked to 11 bits, to a palette index for tiles. GetBackColorArgb also
    /// reads the background colour from here.
    /// </summary>
    public readonly byte[] TileColorLut = new byte[2048];

    /// <summary>
    /// Maps colourBank*16+pen, masked to 11 bits, to an offset inside the upper half of
    /// MasterPalette512.
    /// </summary>
    public readonly byte[] SpriteColorLut = new byte[2048];

    /// <summary>
    /// Read only by ResolveTileCode. Layers 0 and 1 use bits 1-3 of eight entries (0, 4, …, 28).
    /// Layer 2 uses bits 5-7 of entries 0-3.
    /// </summary>
    public readonly byte[] TileAddrProm = new byte[32];

    /// <summary>
    /// Holds 4096 tiles of 64 row-major pens with values 0-7, used for layers 0 and 1. Every
    /// renderer skips pen 7 as transparent.
    /// </summary>
    public readonly byte[] Tiles0Pens = new byte[4096 * 64];

    /// <summary>
    /// Holds 2048 tiles in the same layout, used only for layer 2.
    /// </summary>
    public readonly byte[] Tiles1Pens = new byte[2048 * 64];

    /// <summary>
    /// Holds 1024 sprites of 32×32 pens, one 4-bit pen per byte. Pen 15 is transparent in every
    /// blit.
    /// </summary>
    public readonly byte[] SpritePens = new byte[1024 * 1024];

    /// <summary>
    /// CPU image read for the collision pointer table, frame tables of enemy types from 0x20, and
    /// the object frame and colour tables.
    /// </summary>
    private byte[] _cpu1 = Array.Empty<byte>();
    /// <summary>
    /// CPU image read for enemy colour selectors, enemy bank and frame tables below type 0x20, and
    /// frame pointers of object types 0x40-0x43.
    /// </summary>
    private byte[] _cpu2 = Array.Empty<byte>();
    /// <summary>
    /// Holds the sprite frame lists. Enemy frames are read from an 8 KB bank chosen per type, and
    /// object frames always from the bank at offset 0x2000.
    /// </summary>
    private byte[] _sub3 = Array.Empty<byte>();

    /// <summary>
    /// Loads at once, so every array is filled before any render call. A missing key makes the
    /// dictionary indexer throw.
    /// </summary>
    public GraphicsDecoder(IReadOnlyDictionary<string, byte[]> romFiles)
    {
        ReloadFromRoms(romFiles);
    }

    /// <summary>
    /// Refills the readonly arrays in place, so callers holding references see the new contents.
    /// The three CPU images are kept as the caller's arrays. Each named key must exist, and each
    /// Array.Copy throws if its source is shorter than the count it copies.
    /// </summary>
    public void ReloadFromRoms(IReadOnlyDictionary<string, byte[]> romFiles)
    {
        _cpu1 = romFiles["rt3_1b.9c"];
        _cpu2 = romFiles["rt3_2b.12c"];
        _sub3 = romFiles["rt3_3.12d"];

        var palR = romFiles["rt1-1.3r"];
        var palG = romFiles["rt1-2.3s"];
        Array.Copy(romFiles["rt1-3.4v"], TileColorLut, 2048);
        Array.Copy(romFiles["rt1-4.5v"], SpriteColorLut, 2048);
        Array.Copy(romFiles["rt1-5.6u"], TileAddrProm, 32);

        // Each bit of a colour nibble adds the reciprocal of its number, so bit 3 weighs most.
        // Dividing by the total maps all four bits to 255. Bit 3 alone gives 0.00454545/0.00812766
        // ≈ 0.559 → 143, and bit 0 alone gives ≈ 0.056 → 14.
        double[] weights = { 1.0 / 2200.0, 1.0 / 1000.0, 1.0 / 470.0, 1.0 / 220.0 };
        double w_total = weights[0] + weights[1] + weights[2] + weights[3];
        for (int i = 0; i < 512; i++)
        {
            double r = 0, g = 0, b = 0;
            for (int w = 0; w < 4; w++)
            {
                // Red comes from the low nibble of palR, green from its high nibble, and blue from
                // the low nibble of palG. The high nibble of palG is not read.
                if (((palR[i] >> w) & 1) != 0) r += weights[w];
                if (((palR[i] >> (w + 4)) & 1) != 0) g += weights[w];
                if (((palG[i] >> w) & 1) != 0) b += weights[w];
            }
            int rr = (int)Math.Round((r / w_total) * 255.0);
            int gg = (int)Math.Round((g / w_total) * 255.0);
            int bb = (int)Math.Round((b / w_total) * 255.0);
            // Packs 0xAARRGGBB with full alpha. That is the int layout CreateBitmapFromArgb copies
            // straight into a Format32bppArgb bitmap.
            MasterPalette512[i] = unchecked((int)0xFF000000) | (rr << 16) | (gg << 8) | bb;
        }

        // Tiles camada 0/1
        var tile0 = new byte[0x10000 + 0x8000];
        // The 0x18000-byte buffer becomes, after the unshuffle, three equal 0x8000-byte bit
        // planes. Decode8x8x3Planar finds them as length/3, and 0x8000/8 bytes per plane row gives
        // the 4096 tiles.
        Array.Copy(romFiles["rt1_7.7r"], 0, tile0, 0x00000, 0x10000);
        Array.Copy(romFiles["rt1_8.7s"], 0, tile0, 0x10000, 0x8000);
        // Must run before decoding, because the planar decoder expects the split and inverted
        // plane layout the unshuffle produces.
        UnshuffleNamco86TileRegion(tile0);
        Decode8x8x3Planar(tile0, Tiles0Pens, 4096);

        // 0xC000 bytes split the same way: 0x4000-byte planes give 2048 tiles.
        var tile1 = new byte[0x8000 + 0x4000];
        Array.Copy(romFiles["rt1_5.4r"], 0, tile1, 0x00000, 0x8000);
        Array.Copy(romFiles["rt1_6.4s"], 0, tile1, 0x08000, 0x4000);
        UnshuffleNamco86TileRegion(tile1);
        Decode8x8x3Planar(tile1, Tiles1Pens, 2048);

        // Sprites 32x32 (nibble alto primeiro) x 1024
        var spr = new[] { "rt1_9.12h", "rt1_10.12k", "rt1_11.12l", "rt1_12.12m", "rt1_13.12p", "rt1_14.12r", "rt1_15.12t", "rt1_16.12u" };
        var sprBuf = new byte[8 * 0x10000];
        // Eight 64 KB images give 512 KB. That is 1024 sprites × 512 bytes, two pens per byte.
        for (int i = 0; i < 8; i++) Array.Copy(romFiles[spr[i]], 0, sprBuf, i * 0x10000, 0x10000);

        for (int spriteId = 0; spriteId < 1024; spriteId++)
        {
            int romSpriteBase = spriteId * 512;
            int outSpriteBase = spriteId * 1024;
            for (int y = 0; y < 32; y++)
            {
                int part = (y >> 4) & 1;
                int rowInPart = y & 15;
                int romLinePtr = romSpriteBase + (part * 256) + (rowInPart * 8);
                int outLinePtr = outSpriteBase + (y * 32);
                for (int x = 0; x < 32; x++)
                {
                    int xpart = (x >> 4) & 1;
                    int xInPart = x & 15;
                    byte packed = sprBuf[romLinePtr + (xpart * 128) + (xInPart >> 1)];
                    // An even column takes the high nibble and an odd column the low nibble, so
                    // byte 0x3A gives pens 3 then 10.
                    SpritePens[outLinePtr + x] = ((xInPart & 1) == 0) ? (byte)((packed >> 4) & 0x0F) : (byte)(packed & 0x0F);
                }
            }
        }
    }

    /// <summary>
    /// The buffer length must be a multiple of 3 with an even two-thirds. The first two-thirds is
    /// copied to tmp first, because writes from len/2 onward would overwrite source bytes not yet
    /// read. Each source pair fills one byte of plane A (the low nibbles) and one of plane B (the
    /// high nibbles). The last third is inverted in the same loop. The loop runs len/2 times, so
    /// dstC ends exactly at the buffer end. Example: 0x12, 0x34 gives A 0x24 and B 0x13.
    /// </summary>
    private static void UnshuffleNamco86TileRegion(byte[] gfx)
    {
        int len = gfx.Length * 2 / 3;
        var tmp = new byte[len];
        Array.Copy(gfx, 0, tmp, 0, len);
        int dstA = 0, dstB = len / 2, dstC = len;
        for (int i = 0; i < len; i += 2)
        {
            byte b1 = tmp[i], b2 = tmp[i + 1];
            gfx[dstA++] = (byte)(((b1 << 4) & 0xF0) | (b2 & 0x0F));
            gfx[dstB++] = (byte)((b1 & 0xF0) | ((b2 >> 4) & 0x0F));
            gfx[dstC] = (byte)(gfx[dstC] ^ 0xFF);
            dstC++;
        }
    }

    /// <summary>
    /// Plane p of tile i starts at p*L + i*8, with one byte per pixel row. Bit 7 is the leftmost
    /// pixel, and plane 2 supplies the pen's high bit. With c2=0x80, c1=0x00, c0=0x80, pixel 0 gets
    /// 4|0|1 = 5.
    /// </summary>
    private static void Decode8x8x3Planar(byte[] rom, byte[] outPens, int tileCount)
    {
        int L = rom.Length / 3;
        for (int i = 0; i < tileCount; i++)
        {
            int dst = i * 64;
            int off = i * 8;
            for (int y = 0; y < 8; y++)
            {
                byte c2 = rom[2 * L + off + y], c1 = rom[L + off + y], c0 = rom[off + y];
                for (int x = 0; x < 8; x++)
                {
                    int b = 7 - x;
                    int val = ((c2 >> b) & 1) << 2 | ((c1 >> b) & 1) << 1 | ((c0 >> b) & 1);
                    outPens[dst + y * 8 + x] = (byte)val;
                }
            }
        }
    }

    /// <summary>
    /// Uses entry 7 of palette group backColorReg. The default 0x10 reads TileColorLut[135]. The
    /// mask keeps any register value inside the 2048-byte table.
    /// </summary>
    public int GetBackColorArgb(byte backColorReg = 0x10)
    {
        int idx = TileColorLut[(8 * backColorReg + 7) & 0x7FF];
        return MasterPalette512[idx];
    }

    /// <summary>
    /// The attribute's low two bits extend the code to 10 bits, and those top two bits choose a
    /// PROM entry. Layers 0 and 1 take PROM bits 1-3 as index bits 8-10 and tileBank bit 0 as bit
    /// 11, giving 0-4095. Any other layer value takes PROM bits 5-7 and yields 0-2047. Example:
    /// layer 1, bank 1, code 0x25, attr 0x02 reads PROM[24]; if it holds 0x06, the result is
    /// 0x25|0x300|0x800 = 2853.
    /// </summary>
    public int ResolveTileCode(int layer0To2, int tileBank, byte rawCode, byte attr)
    {
        int code10 = rawCode | ((attr & 0x03) << 8);
        if (layer0To2 < 2)
        {
            int promIdx = ((layer0To2 & 1) << 4) + (((code10 >> 8) & 3) << 2);
            int romTop3 = (TileAddrProm[promIdx] & 0x0E) >> 1;
            return (code10 & 0xFF) | (romTop3 << 8) | ((tileBank & 1) << 11);
        }
        else
        {
            int promIdx = (code10 >> 8) & 0x03;
            int romTop3 = (TileAddrProm[promIdx] & 0xE0) >> 5;
            return (code10 & 0xFF) | (romTop3 << 8);
        }
    }

    public (byte P0, byte P1, byte P2, byte P3) GetLayer2CollisionPlanes(byte rawCode, byte attr)
    {
        // Only tiles whose attribute low bits are both set, and whose code isn't 0xFF, carry
        // collision; all others yield four zeros. Shifting by 2 makes four consecutive codes share
        // one table entry.
        if ((attr & 0x03) != 0x03 || rawCode == 0xFF) return (0, 0, 0, 0);
        int idx = rawCode >> 2;
        byte ReadPlane(int ptrOffset)
        {
            // Four big-endian pointers lie 2 bytes apart at 0x674A. Each names an address from
            // 0x8000 that is mapped into _cpu1 by subtracting 0x8000. A pointer outside that
            // window gives 0 for its plane.
            int romAddr = (_cpu1[0x674A + ptrOffset] << 8) | _cpu1[0x674A + ptrOffset + 1];
            if (romAddr < 0x8000 || (romAddr + idx) >= 0x10000) return 0;
            return _cpu1[romAddr - 0x8000 + idx];
        }
        return (ReadPlane(0), ReadPlane(2), ReadPlane(4), ReadPlane(6));
    }

    public byte GetLayer2CollisionFlag(byte rawCode, byte attr)
    {
        // The first plane is ignored here and in every collision consumer below.
        var (_, p40, p80, pC0) = GetLayer2CollisionPlanes(rawCode, attr);
        return (byte)(p40 | p80 | pC0);
    }

    public int GetLayer2CollisionTint(byte rawCode, byte attr)
    {
        var (_, p40, p80, pC0) = GetLayer2CollisionPlanes(rawCode, attr);
        if ((p40 | p80 | pC0) == 0) return 0;

        // 0x38 covers the jump bits 3-4 and the ramp bit 5, so ramps also tint purple.
        bool hasJumpZone = ((p40 | p80) & 0x38) != 0;

        // The tests run in priority order. A jump or ramp bit wins over plane membership. Red is
        // reached only when both p40 and p80 are zero but pC0 is not. The return value 0 means no
        // tint to callers.
        if (hasJumpZone) return unchecked((int)0xFFD66BFF); // Roxo: Pulo/Rampa
        if (p40 != 0 && p80 == 0) return unchecked((int)0xFF28B8FF); // Azul: Só atrás
        if (p80 != 0 && p40 == 0) return unchecked((int)0xFF33FF66); // Verde: Só frente
        if (p40 != 0 && p80 != 0) { return unchecked((int)0xFFFFA020); } // Laranja: Ambos planos simultâneos

        return unchecked((int)0xFFFF4D6D); // Vermelho: Especial
    }

    /// <summary>Descreve a ação de um único byte de flag de colisão.</summary>
    private static string DescribeFlagAction(byte f)
    {
        // Bit 0 is a wall, bits 1-2 are ground, bits 3-4 are a jump zone and bit 5 is a ramp; bits
        // 6-7 are not read here. For example, 0x23 gives "Piso + Parede + Rampa/Escada". A flag
        // with none of these bits, such as 0xC0, falls back to "Flag 0xC0".
        var parts = new List<string>(4);
        bool hasWall = (f & 0x01) != 0;
        bool hasGround = (f & 0x06) != 0;
        bool hasJump = (f & 0x18) != 0;
        bool hasRamp = (f & 0x20) != 0;

        if (hasGround && hasWall) parts.Add("Piso + Parede");
        else if (hasGround) parts.Add("Só Piso (sem parede lateral)");
        else if (hasWall) parts.Add("Só Parede lateral");

        if (hasRamp) parts.Add("Rampa/Escada");
        if (hasJump) parts.Add("Zona de Pulo/Corrimão");

        if (parts.Count == 0) return $"Flag 0x{f:X2}";
        return string.Join(" + ", parts);
    }

    /// <summary>Descreve o plano de destino indicado pelos bits 6-7 da flag.</summary>
    private static string DescribeDestPlane(byte f)
    {
        // Value 0 maps to an empty string, which BuildCollisionDescription tests before adding a
        // pull note.
        byte dest = (byte)(f & 0xC0);
        return dest switch
        {
            0x40 => "Atrás/Passarela",
            0x80 => "Frente/Inferior",
            0xC0 => "Especial",
            _ => "",
        };
    }

    public (string Type, string Description) DescribeLayer2TileCollision(byte rawCode, byte attr)
    {
        var (_, p40, p80, pC0) = GetLayer2CollisionPlanes(rawCode, attr);
        return BuildCollisionDescription(p40, p80, pC0);
    }


    public (string Type, string Description) DescribeLayer2MetatileCollision(RtMetatile meta)
    {
        // Only layer-2 metatiles have collision, and any other layer returns two empty strings.
        if (meta.Layer != 2)
            return ("", "");

        byte a40 = 0, a80 = 0, aC0 = 0;
        // ORs the planes of all 16 code/attribute pairs, so a metatile is described by the union
        // of its tiles' flags. A wall tile and a jump tile in one block are reported together.
        for (int i = 0; i < 16; i++)
        {
            byte code = meta.RawBytes[i * 2];
            byte attr = meta.RawBytes[i * 2 + 1];
            var (_, p40, p80, pC0) = GetLayer2CollisionPlanes(code, attr);
            a40 |= p40;
            a80 |= p80;
            aC0 |= pC0;
        }

        return BuildCollisionDescription(a40, a80, aC0);
    }

    private static (string Type, string Description) BuildCollisionDescription(byte p40, byte p80, byte pC0)
    {
        // The order of tests matters. A tile in no plane is visual. Jump bits with no wall or
        // ground bits in p40|p80 come next, even in a single plane. Then come single-plane cases,
        // then both planes, and finally pC0 alone.
        if ((p40 | p80 | pC0) == 0)
            return ("Visual", "Sem colisão — bloco apenas visual/decorativo na Camada 2 (personagem atravessa livremente).");

        // Zona de pulo (bits 3-4) sem piso nem parede
        if (((p40 | p80) & 0x07) == 0 && ((p40 | p80) & 0x18) != 0)
        {
            // Example: p40=0x10 and p80=0 reach this branch, and because p80 lacks bit 4 the
            // one-way text is chosen.
            string jptype = (p80 & 0x10) != 0
                ? "Permite pular do piso da FRENTE para a PASSARELA (Atrás) e vice-versa."
                : "Permite pular/descer da PASSARELA (Atrás) para o piso da FRENTE.";
            return ("ROXO • PULO", "Corrimão / Zona de Salto — " + jptype + " Não bloqueia como parede.");
        }

        // Somente Plano Atrás/Passarela (0x40)
        if (p40 != 0 && p80 == 0)
        {
            // Bit 5 makes a back-only tile read as a purple ramp instead of blue.
            string type = (p40 & 0x20) != 0 ? "ROXO • RAMPA ATRÁS" : "AZUL • SÓ ATRÁS";
            string desc = DescribeFlagAction(p40);
            return (type, "Atua APENAS quando o personagem está ATRÁS (passarela/superior): " + desc + ". Na FRENTE (piso inferior), passa livremente!");
        }

        // Somente Plano Frente/Inferior (0x80)
        if (p80 != 0 && p40 == 0)
        {
            string type = (p80 & 0x20) != 0 ? "ROXO • RAMPA FRENTE" : "VERDE • SÓ FRENTE";
            string desc = DescribeFlagAction(p80);
            return (type, "Atua APENAS quando o personagem está na FRENTE (piso inferior): " + desc + ". ATRÁS (passarela), passa livremente!");
        }

        // Ambos os planos e bits de orientação
        if (p40 != 0 && p80 != 0)
        {
            string desc80 = DescribeFlagAction(p80);
            string desc40 = DescribeFlagAction(p40);
            // Any bit 3-5 in either plane marks the combined type as purple.
            string combinedType = ((p40 | p80) & 0x38) != 0 ? "ROXO • AMBOS+PULO" : "LARANJA • AMBOS";

            // Equal action texts collapse into one sentence. An orientation note is added only
            // when both planes carry the same bits 6-7 value of 0x80 or 0x40.
            if (desc80 == desc40)
            {
                string orient = "";
                if ((p40 & 0xC0) == 0x80 && (p80 & 0xC0) == 0x80) orient = " Ao pisar, mantém/traz o personagem para a FRENTE.";
                else if ((p40 & 0xC0) == 0x40 && (p80 & 0xC0) == 0x40) orient = " Ao pisar, mantém/leva o personagem para ATRÁS.";
                return (combinedType, "Atua nos DOIS planos (FRENTE e ATRÁS): " + desc80 + "." + orient);
            }
            else
            {
                string destExtra = DescribeDestPlane(p40);
                // The pull note appears only when p40's destination bits are 0x80 or 0xC0.
                string extra = (!string.IsNullOrEmpty(destExtra) && (p40 & 0xC0) != 0x40) ? " (puxa p/ " + destExtra + ")" : "";
                return (combinedType, $"Atua nos DOIS planos — FRENTE: {desc80} | ATRÁS: {desc40}{extra}.");
            }
        }

        // Especial
        return ("VERMELHO • ESPECIAL", "Atua apenas no Plano Especial (0xC0 — elevadores/áreas especiais): " + DescribeFlagAction(pC0) + ".");
    }

    /// <summary>
    /// Fills the frame with the background colour and paints layers 0, 1 and 2 in that order, so
    /// later layers cover earlier ones wherever their pen isn't 7. A chunk is 256 px square and
    /// holds 8×8 metatiles of 4×4 tiles of 8×8 pixels. Writes are not clipped, so PixelWidth and
    /// PixelHeight must cover WidthChunks*256 and HeightChunks*256.
    /// </summary>
    public Bitmap RenderLevelBackground(
        RtLevel level,
        IReadOnlyList<RtMetatile>[] metatileLibs,
        bool showLayer0,
        bool showLayer1,
        bool showLayer2,
        bool showCollisionOverlay)
    {
        int w = level.PixelWidth;
        int h = level.PixelHeight;
        var frame = new int[w * h];

        int bgArgb = GetBackColorArgb(0x10);
        frame.AsSpan().Fill(bgArgb);

        bool[] layersEnabled = { showLayer0, showLayer1, showLayer2 };
        for (int layer = 0; layer < 3; layer++)
        {
            if (!layersEnabled[layer]) continue;

            var lib = metatileLibs[layer];
            var tilesRom = layer < 2 ? Tiles0Pens : Tiles1Pens;
            int tilesCount = layer < 2 ? 4096 : 2048;

            for (int cy = 0; cy < level.HeightChunks; cy++)
            {
                // Chunk row 0 is the bottom of the image. With HeightChunks=4, cy=0 starts at
                // y=768 and cy=3 at y=0.
                int yPixelBase = (level.HeightChunks - 1 - cy) * 256;
                for (int cx = 0; cx < level.WidthChunks; cx++)
                {
                    var cell = level.Chunks[cx, cy];
                    int xPixelBase = cx * 256;

                    for (int mmRow = 0; mmRow < 8; mmRow++)
                    {
                        for (int mmCol = 0; mmCol < 8; mmCol++)
                        {
                            int id = cell.MetatileIds[layer, mmCol, mmRow];
                            // The unsigned compare also rejects negative ids, and a skipped
                            // metatile leaves lower layers visible.
                            if ((uint)id >= (uint)lib.Count) continue;
                            var meta = lib[id];

                            var raw = meta.RawBytes;
                            for (int qRow = 0; qRow < 4; qRow++)
                            {
                                for (int qCol = 0; qCol < 4; qCol++)
                                {
                                    int q = qRow * 4 + qCol;
                                    byte rawCode = raw[q * 2];
                                    byte attr = raw[q * 2 + 1];
                                    int finalMirahb = ResolveTileCode(layer, level.TileBank, rawCode, attr);

                                    // Drops codes past the end of the pen array the layer uses.
                                    if ((uint)finalMirahb >= (uint)tilesCount) continue;

                                    int gfxBase = finalMirahb * 64;
                                    // Each attribute byte selects one 8-entry colour group in
                                    // TileColorLut. Adding a pen 0-6 stays inside that group.
                                    int paletteBaseIdx = attr * 8;

                                    int worldX = xPixelBase + mmCol * 32 + qCol * 8;
                                    int worldY = yPixelBase + mmRow * 32 + qRow * 8;

                                    for (int py = 0; py < 8; py++)
                                    {
                                        int dstRow = (worldY + py) * w + worldX;
                                        for (int px = 0; px < 8; px++)
                                        {
                                            byte penVal = tilesRom[gfxBase + py * 8 + px];
                                            if (penVal == 7) continue; // Pen 7 = transparente

                                            int paletteAddrIdx = paletteBaseIdx + penVal;
                                            int colorIdx = TileColorLut[paletteAddrIdx & 0x7FF];
                                            frame[dstRow + px] = MasterPalette512[colorIdx];
                                        }
                                    }

                                    // Destaque visual de colisão (Camada 2)
                                    if (layer == 2 && showCollisionOverlay && (attr & 0x03) == 0x03 && rawCode != 0xFF)
                                    {
                                        // Blends the tint over the painted tile: the 1-pixel
                                        // border at alpha 190, and inside only pixels where
                                        // (px+py) mod 4 is 0 at alpha 100. This gives a diagonal
                                        // hatch that leaves most of the art visible.
                                        int tint = GetLayer2CollisionTint(rawCode, attr);
                                        if (tint != 0)
                                        {
                                            for (int py = 0; py < 8; py++)
                                            {
                                                int dstRow = (worldY + py) * w + worldX;
                                                for (int px = 0; px < 8; px++)
                                                {
                                                    bool isEdge = (px == 0 || py == 0 || px == 7 || py == 7);
                                                    if (isEdge || ((px + py) & 3) == 0)
                                                    {
                                                        frame[dstRow + px] = BlendArgb(frame[dstRow + px], tint, isEdge ? 190 : 100);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        return CreateBitmapFromArgb(frame, w, h);
    }

    /// <summary>Miniatura do bloco 32x32 (32 colunas x 32 linhas).</summary>
    public Bitmap RenderMetatileThumbnail(RtMetatile meta, int tileBank, bool showCollisionHint = true)
    {
        // Layer 0 uses the background colour. Other layers get a dark fill with a checkerboard, so
        // that their transparent pen 7 shows.
        int[] px = new int[32 * 32];
        int bg = meta.Layer == 0 ? GetBackColorArgb() : unchecked((int)0xFF1E222A);
        px.AsSpan().Fill(bg);

        // Grade xadrez de fundo para visualizar transparências das camadas 1 e 2
        if (meta.Layer > 0)
        {
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // The cells are 4 px wide. For x=4, y=0, 1+0 is odd, so that cell takes the
                    // lighter colour.
                    bool check = ((x / 4) + (y / 4)) % 2 == 1;
                    if (check) px[y * 32 + x] = unchecked((int)0xFF282D38);
                }
            }
        }

        var tiles = meta.Layer < 2 ? Tiles0Pens : Tiles1Pens;
        int limit = meta.Layer < 2 ? 4096 : 2048;

        for (int q = 0; q < 16; q++)
        {
            byte rawCode = meta.RawBytes[q * 2];
            byte attr = meta.RawBytes[q * 2 + 1];
            int finalMirahb = ResolveTileCode(meta.Layer, tileBank, rawCode, attr);
            if ((uint)finalMirahb >= (uint)limit) continue;

            // Tile q sits in column q%4 and row q/4 of the 32×32 block, so q=6 lands at x=16, y=8.
            int dstCol = (q % 4) * 8;
            int dstRow = (q / 4) * 8;
            int gfxBase = finalMirahb * 64;
            int palIdx = attr * 8;

            for (int py = 0; py < 8; py++)
            {
                for (int ix = 0; ix < 8; ix++)
                {
                    byte pen = tiles[gfxBase + py * 8 + ix];
                    if (pen == 7) continue;
                    int pAddr = palIdx + pen;
                    int colorIdx = TileColorLut[pAddr & 0x7FF];
                    px[(dstRow + py) * 32 + dstCol + ix] = MasterPalette512[colorIdx];
                }
            }

            // Destaque visual de colisão para particionar sólido/pulo rapidamente
            if (meta.Layer == 2 && showCollisionHint && (attr & 0x03) == 0x03 && rawCode != 0xFF)
            {
                int tint = GetLayer2CollisionTint(rawCode, attr);
                if (tint != 0)
                {
                    for (int py = 0; py < 8; py++)
                    {
                        for (int ix = 0; ix < 8; ix++)
                        {
                            bool isEdge = (ix == 0 || py == 0 || ix == 7 || py == 7);
                            // This hatch is denser than the level overlay: a full checkerboard at
                            // alpha 115 and the border at 210, so the hint stays readable at
                            // thumbnail size.
                            if (isEdge || ((ix + py) & 1) == 0)
                            {
                                px[(dstRow + py) * 32 + dstCol + ix] = BlendArgb(px[(dstRow + py) * 32 + dstCol + ix], tint, isEdge ? 210 : 115);
                            }
                        }
                    }
                }
            }
        }


        return CreateBitmapFromArgb(px, 32, 32);
    }

    /// <summary>Miniatura de um macro-chunk (256x256 reduzido para thumbSize x thumbSize).</summary>
    public Bitmap RenderChunkPresetThumbnail(RtChunkPreset preset, IReadOnlyList<RtMetatile>[] metatileLibs, int thumbSize = 96)
    {
        // Draws all three layers on a 256×256 canvas with no toggles or collision hint. Tile codes
        // resolve with the preset's own TileBank.
        int[] canvas256 = new int[256 * 256];
        canvas256.AsSpan().Fill(GetBackColorArgb());

        var layersData = new[] { preset.Layer0, preset.Layer1, preset.Layer2 };

        for (int layer = 0; layer < 3; layer++)
        {
            var lib = metatileLibs[layer];
            var tilesRom = layer < 2 ? Tiles0Pens : Tiles1Pens;
            int tilesCount = layer < 2 ? 4096 : 2048;

            for (int mmCol = 0; mmCol < 8; mmCol++)
            {
                for (int mmRow = 0; mmRow < 8; mmRow++)
                {
                    // The first index of each preset layer array selects the horizontal 32-px
                    // column and the second the vertical row. For example, Layer0[2,5] lands at
                    // x=64, y=160.
                    int metaId = layersData[layer][mmRow, mmCol];
                    if ((uint)metaId >= (uint)lib.Count) continue;
                    var raw = lib[metaId].RawBytes;

                    for (int qRow = 0; qRow < 4; qRow++)
                    {
                        for (int qCol = 0; qCol < 4; qCol++)
                        {
                            int q = qRow * 4 + qCol;
                            byte rawCode = raw[q * 2];
                            byte attr = raw[q * 2 + 1];
                            int finalMirahb = ResolveTileCode(layer, preset.TileBank, rawCode, attr);
                            if ((uint)finalMirahb >= (uint)tilesCount) continue;

                            int dstX = mmRow * 32 + qCol * 8;
                            int dstY = mmCol * 32 + qRow * 8;
                            int gfxBase = finalMirahb * 64;
                            int palIdx = attr * 8;

                            for (int py = 0; py < 8; py++)
                            {
                                for (int ix = 0; ix < 8; ix++)
                                {
                                    byte pen = tilesRom[gfxBase + py * 8 + ix];
                                    if (pen == 7) continue;
                                    int pAddr = palIdx + pen;
                                    int colorIdx = TileColorLut[pAddr & 0x7FF];
                                    canvas256[(dstY + py) * 256 + (dstX + ix)] = MasterPalette512[colorIdx];
                                }
                            }
                        }
                    }
                }
            }
        }

        var img256 = CreateBitmapFromArgb(canvas256, 256, 256);
        // Nearest-neighbour scaling keeps tile pixels sharp. Half pixel offset keeps the scaled
        // image aligned to the thumbnail edges. The intermediate bitmap is disposed here, and the
        // caller owns the returned one.
        var thumb = new Bitmap(thumbSize, thumbSize, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(thumb))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(img256, new Rectangle(0, 0, thumbSize, thumbSize));
        }
        img256.Dispose();
        return thumb;
    }

    /// <summary>Renderiza o frame base de um inimigo para exibição na caixa do painel do editor.</summary>
    public Bitmap RenderEnemySpriteIcon(byte type, byte initState, byte param2, int boxW = 48, int boxH = 48)
    {
        // Anchors the frame at bottom centre, 4 px above the box bottom. For type 12 with
        // initState from 0x80, state 0x06 is drawn first and the initState frame goes over it;
        // every other case draws once.
        int[] pixels = new int[boxW * boxH];
        byte drawS = (type == 12 && initState >= 0x80) ? (byte)0x06 : initState;
        DrawEnemyToBuffer(pixels, boxW, boxH, type, drawS, param2, boxW / 2, boxH - 4, 255);

        if (type == 12 && initState >= 0x80)
        {
            DrawEnemyToBuffer(pixels, boxW, boxH, type, initState, param2, boxW / 2, boxH - 4, 255);
        }

        return CreateBitmapFromArgb(pixels, boxW, boxH);
    }

    /// <summary>Renderiza um ícone do frame de um objeto para exibição na caixa do editor.</summary>
    public Bitmap RenderObjectSpriteIcon(byte type, int boxW = 48, int boxH = 48)
    {
        int[] pixels = new int[boxW * boxH];
        // Types below 0x44 are anchored near the top, and type 0x50 near the bottom. Other types
        // are centred, matching how DrawObjectToBuffer places parts above the anchor.
        int anchorX = (type < 0x44) ? boxW / 2 - 12 : boxW / 2 - 8;
        int anchorY = (type < 0x44) ? 4 : (type == 0x50 ? boxH - 8 : boxH / 2 - 8);
        DrawObjectToBuffer(pixels, boxW, boxH, type, anchorX, anchorY);
        return CreateBitmapFromArgb(pixels, boxW, boxH);
    }

    /// <summary>Renderiza um sprite bruto de 32x32 pelo código 0-1023.</summary>
    public Bitmap RenderRawHardwareSprite(int spriteCode0To1023, int color0To127, bool flipX = false, bool flipY = false)
    {
        int[] canvas = new int[32 * 32];
        // Out-of-range codes are clamped and colours wrapped to 0-127, so the pen and table reads
        // stay in bounds.
        int validCode = Math.Clamp(spriteCode0To1023, 0, 1023);
        int validColor = color0To127 & 0x7F;

        for (int py = 0; py < 32; py++)
        {
            int y = flipY ? 31 - py : py;
            for (int px = 0; px < 32; px++)
            {
                int x = flipX ? 31 - px : px;
                byte pen = SpritePens[validCode * 1024 + y * 32 + x];
                if (pen == 15) continue;

                // Colour 3 with pen 2 reads SpriteColorLut[50], and the palette entry used is 256
                // plus that byte.
                int pAddr = validColor * 16 + pen;
                int romIdx = 256 + (SpriteColorLut[pAddr & 2047] & 0xFF);
                canvas[py * 32 + px] = MasterPalette512[romIdx];
            }
        }

        return CreateBitmapFromArgb(canvas, 32, 32);
    }

    /// <summary>Desenha sprite de inimigo 64x64 estampado sobre o canvas auxiliar do mapa alinhado pelos pés.</summary>
    public Rectangle DrawEnemyOnGraphics(Graphics g, RtEnemy enemy, int levelPixelHeight, float zoom = 1.0f)
    {
        // Buffer pixels start fully transparent. For type 12 from state 0x80, a frame for state
        // 0x04 or 0x06, keeping flip bit 0x02, is first blended at alpha 145 beneath the main
        // frame.
        int[] sprBuf = new int[64 * 64];
        if (enemy.Type == 12 && enemy.InitState >= 0x80)
        {
            DrawEnemyToBuffer(sprBuf, 64, 64, enemy.Type, (byte)(0x04 | (enemy.InitState & 0x02)), enemy.Param2, 32, 52, 145);
        }
        DrawEnemyToBuffer(sprBuf, 64, 64, enemy.Type, enemy.InitState, enemy.Param2, 32, 52, 255);

        using (var bmp = CreateBitmapFromArgb(sprBuf, 64, 64))
        {
            // Level Y grows upward, so the bottom edge on screen is the level height minus WorldY.
            // Subtracting the anchor (32, 52) and 4 more on X puts the sprite's anchor at
            // WorldX-4. The returned 24×34 hit box is in unzoomed level pixels.
            int screenBottom = levelPixelHeight - enemy.WorldY;
            int dstX = enemy.WorldX - 4 - 32;
            int dstY = screenBottom - 52;
            g.DrawImage(bmp, new RectangleF(dstX * zoom, dstY * zoom, 64 * zoom, 64 * zoom));
            return new Rectangle(enemy.WorldX - 12, screenBottom - 34, 24, 34);
        }
    }

    public Rectangle DrawObjectOnGraphics(Graphics g, RtObject obj, int levelPixelHeight, float zoom = 1.0f)
    {
        // The 64×80 buffer is anchored at (24, 32) to leave room for parts drawn above the anchor.
        int[] sprBuf = new int[64 * 80];

        DrawObjectToBuffer(sprBuf, 64, 80, obj.Type, 24, 32);

        using (var bmp = CreateBitmapFromArgb(sprBuf, 64, 80))
        {
            int screenBottom = levelPixelHeight - obj.WorldY;
            int dstX = obj.WorldX - 4 - 24; // 24 é o anchorX
            int dstY = screenBottom - 32;   // 32 é o anchorY
            g.DrawImage(bmp, new RectangleF(dstX * zoom, dstY * zoom, 64 * zoom, 80 * zoom));

            // Doors get a 28×56 box starting at the bottom edge, and other objects a 24×24 box
            // around the anchor.
            if (obj.IsDoor) return new Rectangle(obj.WorldX - 4, screenBottom - 0, 28, 56);
            return new Rectangle(obj.WorldX - 12, screenBottom - 16, 24, 24);
        }
    }

    private void DrawEnemyToBuffer(int[] pixels, int bufW, int bufH, byte type, byte initState, byte param2, int anchorX, int anchorY, int alpha)
    {
        // The colour selector is at 0x68E0 plus 2*((type&0x7C)+(param2&3)) in _cpu2. Out-of-range
        // reads and frame addresses outside 0x6000-0x7FFF end drawing silently.
        int prmIdx = ((type & 0x7C) + (param2 & 0x03)) * 2;
        if (0x68E0 + prmIdx >= _cpu2.Length) return;
        byte frameSel = _cpu2[0x68E0 + prmIdx];

        int frameAddr = ResolveEnemySpriteFrameAddr(type, initState);
        if (frameAddr < 0x6000 || frameAddr >= 0x8000) return;

        // The low two bits of a per-type-group byte at 0x049B select one of four 8 KB banks. The
        // frame address minus 0x6000 is the offset inside that bank.
        int bankIdx = (_cpu2[0x049B + ((type >> 2) & 0x0F)] & 3) * 0x2000;
        int cursor = bankIdx + (frameAddr - 0x6000);
        if (cursor >= _sub3.Length) return;

        // A frame is a count byte followed by 6-byte records: attr1, tile, attr2, normal X offset,
        // flipped X offset and Y offset. At most 16 parts are drawn, in list order, each over the
        // last.
        int numSprites = _sub3[cursor++] & 0xFF;
        bool isEnemyFlipStateActive = (initState & 0x02) != 0;

        for (int part = 0; part < numSprites && part < 16 && cursor + 6 <= _sub3.Length; cursor += 6, part++)
        {
            byte attr1 = _sub3[cursor];
            byte tile = _sub3[cursor + 1];
            byte attr2 = _sub3[cursor + 2];
            sbyte offX = (sbyte)(isEnemyFlipStateActive ? _sub3[cursor + 4] : _sub3[cursor + 3]);
            sbyte offY = (sbyte)_sub3[cursor + 5];

            // Bit 0x02 of the state takes the alternate X offset and toggles attr1 bit 0x20, which
            // BlitSpritePart treats as horizontal flip.
            if (isEnemyFlipStateActive) attr1 = (byte)(attr1 ^ 0x20);

            int sizeV = SpriteSizes[(attr2 >> 1) & 3];
            int wx = anchorX + offX;
            // offY counts upward from the anchor to the part's bottom edge. With anchor (32,52),
            // offX=-8, offY=0 and height 16, the part's top-left corner is at (24,36).
            int wy = anchorY - offY - sizeV;

            BlitSpritePart(pixels, bufW, bufH, attr1, tile, attr2, frameSel, wx, wy, alpha);
        }
    }

    private int ResolveEnemySpriteFrameAddr(byte type, byte initState)
    {
        // A three-level pointer chase. The type group picks a 2-byte table entry, then animStep =
        // (initState&0xFC)>>1 picks a 2-byte step entry. That entry points to a record whose bytes
        // 2-3 hold the frame address. Addresses from 0x8000 map to file offsets by subtracting
        // 0x8000. Any bound failure returns 0, which DrawEnemyToBuffer rejects as under 0x6000.
        int animStep = (initState & 0xFC) >> 1;
        if (type < 0x20)
        {
            // Example: type 0x0D reads its table entry at 0x0DFB+6. State 0x06 gives animStep 2,
            // the second step entry.
            int tblPtr1 = 0x0DFB + ((type & 0x7C) >> 1);
            if (tblPtr1 + 1 >= _cpu2.Length) return 0;
            int subTablePtr = (_cpu2[tblPtr1] << 8) | _cpu2[tblPtr1 + 1];
            if (subTablePtr < 0x8000 || (subTablePtr - 0x8000 + animStep + 1) >= _cpu2.Length) return 0;
            int final = (_cpu2[subTablePtr - 0x8000 + animStep] << 8) | _cpu2[subTablePtr - 0x8000 + animStep + 1];
            if (final < 0x8000 || (final - 0x8000 + 3) >= _cpu2.Length) return 0;
            return (_cpu2[final - 0x8000 + 2] << 8) | _cpu2[final - 0x8000 + 3];
        }
        else
        {
            // Types from 0x20 use a _cpu1 table at 0x3610, rebased so type 0x20 reads its first
            // entry.
            int tblPtr1 = 0x3610 + (((type - 0x20) & 0x7C) >> 1);
            if (tblPtr1 + 1 >= _cpu1.Length) return 0;
            int subTablePtr = (_cpu1[tblPtr1] << 8) | _cpu1[tblPtr1 + 1];
            if (subTablePtr < 0x8000 || (subTablePtr - 0x8000 + animStep + 1) >= _cpu1.Length) return 0;
            int final = (_cpu1[subTablePtr - 0x8000 + animStep] << 8) | _cpu1[subTablePtr - 0x8000 + animStep + 1];
            if (final < 0x8000 || (final - 0x8000 + 3) >= _cpu1.Length) return 0;
            return (_cpu1[final - 0x8000 + 2] << 8) | _cpu1[final - 0x8000 + 3];
        }
    }

    private void DrawObjectToBuffer(int[] pixels, int bufW, int bufH, byte objType, int anchorX, int anchorY)
    {
        int countIdx = objType - 0x40;
        // Only types 0x40-0x5F have objects. countIdx indexes the colour table at 0x5816 and the
        // frame table at 0x57D6.
        if (countIdx < 0 || countIdx >= 32) return;

        byte frameSel = _cpu1[0x5816 + countIdx];
        int frameAddr;

        if (objType < 0x44)
        {
            // Types 0x40-0x43 take frame pointers from _cpu2 at 0x4F80, with the channel capped at
            // 2, so 0x42 and 0x43 share a frame.
            int spawnChannel = Math.Min(2, countIdx);
            frameAddr = (_cpu2[0x4F80 + spawnChannel * 2] << 8) | _cpu2[0x4F80 + spawnChannel * 2 + 1];
        }
        else
        {
            frameAddr = (_cpu1[0x57D6 + countIdx * 2] << 8) | _cpu1[0x57D6 + countIdx * 2 + 1];
        }

        if (frameAddr < 0x6000 || frameAddr >= 0x8000) return;
        // Objects always read from the _sub3 bank at 0x2000. Their records are 5 bytes, with a
        // single X offset and no flip variant.
        int cursor = 0x2000 + (frameAddr - 0x6000);
        if (cursor >= _sub3.Length) return;

        int numSprites = _sub3[cursor++] & 0xFF;
        for (int part = 0; part < numSprites && part < 16 && cursor + 5 <= _sub3.Length; cursor += 5, part++)
        {
            byte attr1 = _sub3[cursor];
            byte tile = _sub3[cursor + 1];
            byte attr2 = _sub3[cursor + 2];
            sbyte offX = (sbyte)_sub3[cursor + 3];
            sbyte offY = (sbyte)_sub3[cursor + 4];

            int sizeV = SpriteSizes[(attr2 >> 1) & 3];
            int wx = anchorX + offX;
            int wy = anchorY - offY - sizeV;

            // Types 0x40-0x43 are drawn at alpha 195. BlendArgb turns pixels into semi-transparent
            // ARGB where the buffer is still empty.
            int alpha = (objType < 0x44) ? 195 : 255;
            BlitSpritePart(pixels, bufW, bufH, attr1, tile, attr2, frameSel, wx, wy, alpha);
        }
    }

    private void BlitSpritePart(int[] pixels, int bufW, int bufH, byte attr1, byte tile, byte attr2, byte colorByte, int wx, int wy, int alpha)
    {
        // Horizontal flip is bit 5 of attr1 and vertical flip is bit 0 of attr2. Attr1 bits 6-7
        // give the width and attr2 bits 1-2 the height, both through SpriteSizes.
        bool flipX = (attr1 & 0x20) != 0;
        bool flipY = (attr2 & 0x01) != 0;

        int sizeH = SpriteSizes[(attr1 >> 6) & 3];
        int sizeV = SpriteSizes[(attr2 >> 1) & 3];

        // Bits 3-4 choose a sub-rectangle inside the 32×32 sprite, masked to a multiple of the
        // part size. A 16-px part gets 0 or 16, a 32-px part only 0, and 8-px or 4-px parts get 0,
        // 8, 16 or 24. Example: attr1 0x58 is 8 px wide at offsetX 24.
        int offsetX = attr1 & 0x18 & ~(sizeH - 1);
        int offsetY = attr2 & 0x18 & ~(sizeV - 1);

        // The low 7 tile bits and the low 3 attr1 bits combine into 0-1023, matching the 1024
        // decoded sprites.
        int spriteIdx = (tile & 0x7F) + ((attr1 & 0x07) * 128);
        int colorBank = (colorByte >> 1) & 0x7F;
        int spriteGfxPtr = spriteIdx * 1024;
        int paletteBase = colorBank * 16;

        for (int py = 0; py < sizeV; py++)
        {
            int dy = wy + py;
            // The unsigned compare clips pixels above, below, left and right of the buffer in one
            // test each.
            if ((uint)dy >= bufH) continue;
            // Flipping reverses order only inside the chosen sub-rectangle, so a flipped part
            // still shows the same region of the sprite.
            int gfxRow = offsetY + (flipY ? (sizeV - 1 - py) : py);

            for (int ix = 0; ix < sizeH; ix++)
            {
                int dx = wx + ix;
                if ((uint)dx >= bufW) continue;
                int gfxCol = offsetX + (flipX ? (sizeH - 1 - ix) : ix);

                byte pen = SpritePens[spriteGfxPtr + gfxRow * 32 + gfxCol];
                if (pen == 15) continue;

                int pAddr = paletteBase + pen;
                int romIdx = 256 + (SpriteColorLut[pAddr & 2047] & 0xFF);
                int colorArgb = MasterPalette512[romIdx];

                if (alpha >= 255) pixels[dy * bufW + dx] = colorArgb;
                else pixels[dy * bufW + dx] = BlendArgb(pixels[dy * bufW + dx], colorArgb, alpha);
            }
        }
    }

    private static int BlendArgb(int dst, int src, int alpha)
    {
        // A fully transparent destination takes the source colour with alpha as its alpha instead
        // of mixing with black. Otherwise the result is an opaque linear mix. Example: source red
        // 255 over red 0 at alpha 100 gives 100.
        if (((dst >> 24) & 0xFF) == 0) return (alpha << 24) | (src & 0x00FFFFFF);
        int sr = (src >> 16) & 0xFF, sg = (src >> 8) & 0xFF, sb = src & 0xFF;
        int dr = (dst >> 16) & 0xFF, dg = (dst >> 8) & 0xFF, db = dst & 0xFF;
        int inv = 255 - alpha;
        int r = (sr * alpha + dr * inv) / 255;
        int g = (sg * alpha + dg * inv) / 255;
        int b = (sb * alpha + db * inv) / 255;
        return unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b;
    }

    /// <summary>
    /// pixels must hold width*height values in 0xAARRGGBB. With 32bpp the row stride is width*4, so
    /// one contiguous copy fills the locked bits. The caller owns and disposes the returned bitmap.
    /// </summary>
    public static Bitmap CreateBitmapFromArgb(int[] pixels, int width, int height)
    {
        var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
        bmp.UnlockBits(data);
        return bmp;
    }

    /// <summary>
    /// Maps a 2-bit size field to pixels: 0→16, 1→8, 2→32, 3→4.
    /// </summary>
    private static readonly int[] SpriteSizes = { 16, 8, 32, 4 };
}
