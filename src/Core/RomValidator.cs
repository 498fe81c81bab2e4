/*
 * Checks a Rolling Thunder Rev 3 ROM set read from a ZIP or a folder, and writes edited sets back
 * to a ZIP. LoadAndValidateRev3 reads every file into a name map whose keys ignore case. It checks
 * each Rev3Specs entry for presence, exact size and a ComputeCrc32 match. It then checks fixed
 * big-endian words in two code ROMs and returns the matching files plus any leftovers. A CRC
 * mismatch rejects the set only for specs not marked IsMutableByEditor; on editable ones it only
 * clears the clean-original flag. SaveToZip writes the spec files in Rev3Specs order, then the
 * leftovers, through a temporary file that replaces the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace RTEditor.Core;

public static class RomValidator
{
    // Tabela CRC32 padrão MAME (Polinômio 0xEDB88320)
    private static readonly uint[] CrcTable = BuildCrc32Table();

    /// <summary>
    /// Builds the reflected CRC-32 lookup table. Each of the 256 entries is its index shifted right
    /// eight times, XORing in the polynomial whenever the bit shifted out is 1. The static field
    /// initializer runs this once, before the table is first read.
    /// </summary>
    private static uint[] BuildCrc32Table()
    {
        uint[] table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint entry = i;
            for (int j = 0; j < 8; j++)
                entry = (entry & 1) != 0 ? (0xEDB88320u ^ (entry >> 1)) : (entry >> 1);
            table[i] = entry;
        }
        return table;
    }

    /// <summary>
    /// Calcula o CRC32 padrão MAME de um bloco de bytes.
    /// </summary>
    public static uint ComputeCrc32(ReadOnlySpan<byte> data)
    {
        // Starts from all ones, folds in each byte through the entry indexed by the low byte of
        // crc XOR b, and inverts at the end, so an empty span yields 0. This is the common CRC-32
        // used by ZIP and MAME listings, so it compares directly with ExpectedCrc32.
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }

    /// <summary>
    /// Fixa o checksum de validação interna do código 6809 (Filler byte em $7FEF).
    /// </summary>
    public static void Fix6809RomChecksum(byte[] rom32k)
    {
        // A buffer that is not exactly 32768 bytes is left untouched with no error, and the void
        // return gives the caller no sign that nothing was written.
        if (rom32k.Length != 32768) return;
        int sum = 0;
        for (int i = 0; i < 32768; i++)
        {
            // The sum runs modulo 256 over every byte except 0x7FEF, so the old value of that byte
            // never affects the result.
            if (i != 0x7FEF) sum = (sum + rom32k[i]) & 0xFF;
        }
        // Picks the byte that makes the whole image sum to 0x01 modulo 256. If the other bytes sum
        // to 0x37, the byte becomes (0x01 - 0x37) & 0xFF = 0xCA, and 0x37 + 0xCA = 0x101, which
        // wraps to 0x01.
        rom32k[0x7FEF] = (byte)((0x01 - sum) & 0xFF);
    }

    /// <summary>
    /// Especificação rígida e obrigatória de Rolling Thunder (Revisão 3).
    /// </summary>
    public static readonly IReadOnlyList<RomSpec> Rev3Specs = new[]
    {
        // ── ROMs de Código de CPUs (Editáveis) ──
        new RomSpec { FileName="rt3_1b.9c", Size=32768, ExpectedCrc32=0x7D252A1B, IsMutableByEditor=true, Description="CPU1 Main Program & Objects (Rev 3)" },
        new RomSpec { FileName="rt3_3.12d", Size=32768, ExpectedCrc32=0xA13F601C, IsMutableByEditor=true, Description="CPU2 Sub Banked Sprites & Enemies (Rev 3)" },
        new RomSpec { FileName="rt3_2b.12c", Size=32768, ExpectedCrc32=0xA7EA46EE, IsMutableByEditor=true, Description="CPU2 Sub Program (Rev 3)" },
        new RomSpec { FileName="rt3_4.6b",   Size=32768, ExpectedCrc32=0x00CF293F, IsMutableByEditor=false, Description="MCU Subprogram (Exclusivo Rev 3)" },
        new RomSpec { FileName="cus60-60a1.mcu", Size=4096, ExpectedCrc32=0x076EA82A, IsMutableByEditor=false, Description="Hitachi HD63701 MCU Internal ROM" },

        // ── ROMs de Gráficos de Hardware (Somente Leitura no Layout Original) ──
        new RomSpec { FileName="rt1_7.7r",  Size=65536, ExpectedCrc32=0xA85EFA39, IsMutableByEditor=false, Description="Tilemap 0 Graphics (Planes 1,2)" },
        new RomSpec { FileName="rt1_8.7s",  Size=32768, ExpectedCrc32=0xF7A95820, IsMutableByEditor=false, Description="Tilemap 0 Graphics (Plane 3)" },
        new RomSpec { FileName="rt1_5.4r",  Size=32768, ExpectedCrc32=0xD0FC470B, IsMutableByEditor=false, Description="Tilemap 1 Graphics (Planes 1,2)" },
        new RomSpec { FileName="rt1_6.4s",  Size=16384, ExpectedCrc32=0x6B57EDB2, IsMutableByEditor=false, Description="Tilemap 1 Graphics (Plane 3)" },
        new RomSpec { FileName="rt1_9.12h", Size=65536, ExpectedCrc32=0x8E070561, IsMutableByEditor=false, Description="Sprites Bank 0" },
        new RomSpec { FileName="rt1_10.12k",Size=65536, ExpectedCrc32=0xCB8FB607, IsMutableByEditor=false, Description="Sprites Bank 1" },
        new RomSpec { FileName="rt1_11.12l",Size=65536, ExpectedCrc32=0x2BDF5ED9, IsMutableByEditor=false, Description="Sprites Bank 2" },
        new RomSpec { FileName="rt1_12.12m",Size=65536, ExpectedCrc32=0xE6C6C7DC, IsMutableByEditor=false, Description="Sprites Bank 3" },
        new RomSpec { FileName="rt1_13.12p",Size=65536, ExpectedCrc32=0x489686D7, IsMutableByEditor=false, Description="Sprites Bank 4" },
        new RomSpec { FileName="rt1_14.12r",Size=65536, ExpectedCrc32=0x689E56A8, IsMutableByEditor=false, Description="Sprites Bank 5" },
        new RomSpec { FileName="rt1_15.12t",Size=65536, ExpectedCrc32=0x1D8BF2CA, IsMutableByEditor=false, Description="Sprites Bank 6" },
        new RomSpec { FileName="rt1_16.12u",Size=65536, ExpectedCrc32=0x1BBCF37B, IsMutableByEditor=false, Description="Sprites Bank 7" },
        new RomSpec { FileName="rt1-1.3r",  Size=512,   ExpectedCrc32=0x8EF3BB9D, IsMutableByEditor=false, Description="Palette PROM (Red/Green)" },
        new RomSpec { FileName="rt1-2.3s",  Size=512,   ExpectedCrc32=0x6510A8F2, IsMutableByEditor=false, Description="Palette PROM (Blue)" },
        new RomSpec { FileName="rt1-3.4v",  Size=2048,  ExpectedCrc32=0x95C7D944, IsMutableByEditor=false, Description="Tile Color Lookup PROM" },
        new RomSpec { FileName="rt1-4.5v",  Size=2048,  ExpectedCrc32=0x1391FEC9, IsMutableByEditor=false, Description="Sprite Color Lookup PROM" },
        new RomSpec { FileName="rt1-5.6u",  Size=32,    ExpectedCrc32=0xE4130804, IsMutableByEditor=false, Description="Tile Address Decoder PROM" },

        // ── ROMs de Dados / Mapas do Mundo (Editáveis) ──
        new RomSpec { FileName="rt1_17.f1", Size=65536, ExpectedCrc32=0x766AF455, IsMutableByEditor=true, Description="Banked Data Layer 0 (Background)" },
        new RomSpec { FileName="rt1_18.h1", Size=65536, ExpectedCrc32=0x3F9F2F5D, IsMutableByEditor=true, Description="Banked Data Layer 1 (Midground)" },
        new RomSpec { FileName="rt3_19.k1", Size=65536, ExpectedCrc32=0xC16675E9, IsMutableByEditor=true, Description="Banked Data Layer 2 (Foreground/Colisão Rev 3)" },
        new RomSpec { FileName="rt3_20.m1", Size=65536, ExpectedCrc32=0xC470681B, IsMutableByEditor=true, Description="Banked Level Headers & Grids (Rev 3)" },
        new RomSpec { FileName="rt1_21.f3", Size=65536, ExpectedCrc32=0x454968F3, IsMutableByEditor=false, Description="Voice PCM Samples 1" },
        new RomSpec { FileName="rt2_22.h3", Size=65536, ExpectedCrc32=0xFE963E72, IsMutableByEditor=false, Description="Voice PCM Samples 2" }
    };

    /// <summary>
    /// Carrega e valida estritamente o conjunto de ROMs de Rolling Thunder. Rejeita versões legadas.
    /// </summary>
    public static RomLoadResult LoadAndValidateRev3(string path)
    {
        // Keys ignore case, so 'RT3_1B.9C' still matches the spec name; a later file with the same
        // name replaces an earlier one.
        var fileMap = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        bool isZip = false;

        try
        {
            // Only an existing path ending in .zip is opened as an archive. Any other existing
            // file falls through the directory check to the error result.
            if (File.Exists(path) && path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                isZip = true;
                using var archive = System.IO.Compression.ZipFile.OpenRead(path);
                foreach (var entry in archive.Entries)
                {
                    // Entry.Name drops the folder part, so files in archive subfolders are keyed
                    // by bare name. Entries with empty names or zero-length names ending in a
                    // slash are folders and are skipped.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    if (entry.Length == 0 && entry.FullName.EndsWith('/')) continue;

                    // Each entry is fully decompressed into memory, so every file in the archive
                    // is held as a byte array for the rest of loading, including ones no spec
                    // needs.
                    using var ms = new MemoryStream();
                    using var stream = entry.Open();
                    stream.CopyTo(ms);
                    fileMap[entry.Name] = ms.ToArray();
                }
            }
            else if (Directory.Exists(path))
            {
                // GetFiles lists only the top level of the folder; files in subfolders are not
                // read.
                var files = Directory.GetFiles(path);
                foreach (var f in files)
                {
                    fileMap[Path.GetFileName(f)] = File.ReadAllBytes(f);
                }
            }
            else
            {
                return new RomLoadResult { Success = false, ErrorMessage = "Arquivo ou pasta inválido. Selecione o arquivo 'rthunder.zip' (Rolling Thunder Rev 3) ou uma pasta extraída." };
            }
        }
        catch (Exception ex)
        {
            // Any I/O or archive error while reading becomes a failed result instead of an
            // exception reaching the caller.
            return new RomLoadResult { Success = false, ErrorMessage = "Falha ao abrir o arquivo ROM:\n" + ex.Message };
        }

        // 1. Detectar sets incompatíveis (Revisão 0, 1, 2 ou Hack Ruidoso)
        var detected = new List<string>();
        // These name checks only feed the error message below. If the full Rev 3 set is also
        // present, detected is never shown.
        if (fileMap.ContainsKey("rt1_1b.9c") || fileMap.ContainsKey("rt1_2b.12c") || fileMap.ContainsKey("rt1_3.12d"))
        {
            // The presence of rt1_4.6b splits the rt1 sets: with it the set is reported as the
            // oldest, without it as Rev 1.
            if (fileMap.ContainsKey("rt1_4.6b"))
                detected.Add("Rolling Thunder (Oldest / rthunder0)");
            else
                detected.Add("Rolling Thunder (Rev 1 / rthunder1)");
        }
        if (fileMap.ContainsKey("rt2_1.9c") || fileMap.ContainsKey("rt2_2.12c") || fileMap.ContainsKey("rt2_3.12d"))
            detected.Add("Rolling Thunder (Rev 2 / rthunder2)");
        if (fileMap.ContainsKey("1.9c") || fileMap.ContainsKey("20.m1"))
            detected.Add("Rolling Thunder (Bootleg Hack / rthundera)");

        // 2. Verificar presença estrita dos arquivos da Revisão 3 e CRC de hardware
        var missing = new List<string>();
        var badSize = new List<string>();
        var badCrc = new List<string>();
        // Stays true only while every editable spec file matches its expected CRC.
        bool isCleanOriginal = true;
        // Receives only files that exist and have the exact spec size. Once the failure check
        // below passes, every spec name is therefore present here.
        var normalized = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        foreach (var spec in Rev3Specs)
        {
            if (!fileMap.TryGetValue(spec.FileName, out byte[]? data))
            {
                missing.Add($"{spec.FileName} ({spec.Description})");
                continue;
            }

            // A wrong size skips the CRC check, so each file lands in at most one of the three
            // problem lists.
            if (data.Length != spec.Size)
            {
                badSize.Add($"{spec.FileName}: esperado {spec.Size} bytes, encontrado {data.Length} bytes");
                continue;
            }

            uint crc = ComputeCrc32(data);
            if (crc != spec.ExpectedCrc32)
            {
                // Only non-editable files are rejected on CRC. An editable code or data file with
                // a different CRC is still accepted, but the set is then reported as modified.
                if (!spec.IsMutableByEditor)
                    badCrc.Add($"{spec.FileName}: CRC {crc:X8} != esperado {spec.ExpectedCrc32:X8}");
                else
                    isCleanOriginal = false; // ROM DE CÓDIGO OU DADOS MODIFICADA → Informar ao usuário
            }

            // Files on an editable spec whose CRC differs are stored here as well, unchanged.
            normalized[spec.FileName] = data;
        }

        // Rejeitar ROMs fundamentais de hardware fora da Rev 3 (Gráficos, Cores, Amostras)
        if (missing.Count > 0 || badSize.Count > 0 || badCrc.Count > 0)
        {
            // Builds one message covering every problem category found. Missing files show at most
            // 10 entries plus a count of the rest; size and CRC problems show at most 6 each, with
            // no count of the remainder.
            var sb = new StringBuilder();
            sb.AppendLine("O RTEditor EXIGE estritamente a ROM do Rolling Thunder (Rev 3) — conjunto principal 'rthunder.zip' do MAME.");
            sb.AppendLine();
            if (detected.Count > 0)
            {
                sb.AppendLine($"⚠ Revisão incompatível detectada: {string.Join(", ", detected)}");
                sb.AppendLine("Por favor, carregue a versão 'Rolling Thunder (rev 3)' (rthunder.zip).");
                sb.AppendLine();
            }
            if (missing.Count > 0)
            {
                sb.AppendLine("Arquivos da Rev 3 ausentes:");
                foreach (var m in missing.Take(10)) sb.AppendLine($"  • {m}");
                if (missing.Count > 10) sb.AppendLine($"  • ... e mais {missing.Count - 10} arquivo(s).");
                sb.AppendLine();
            }
            if (badSize.Count > 0)
            {
                sb.AppendLine("Arquivos com tamanho incorreto:");
                foreach (var b in badSize.Take(6)) sb.AppendLine($"  • {b}");
                sb.AppendLine();
            }
            if (badCrc.Count > 0)
            {
                sb.AppendLine("Arquivos de hardware/gráficos com CRC inválido para a Rev 3:");
                foreach (var c in badCrc.Take(6)) sb.AppendLine($"  • {c}");
            }

            // Trim removes the blank line left after the last section and the final line break.
            return new RomLoadResult { Success = false, ErrorMessage = sb.ToString().Trim() };
        }

        // 3. Verificação de Assinatura Binária do Código 6809 (Vetores em $7FF8 / $7FFE)
        byte[] rom6 = normalized["rt3_1b.9c"];
        // Both lookups succeed, because reaching this point means no spec file was missing or the
        // wrong size.
        byte[] rom3 = normalized["rt3_2b.12c"];
        // Each word is read big-endian, high byte first. For example, bytes 0x85 and 0x65 at
        // 0x7FF8 and 0x7FF9 give 0x8565.
        int vectRst1 = (rom6[0x7FF8] << 8) | rom6[0x7FF9];
        int vectNmi1 = (rom6[0x7FFE] << 8) | rom6[0x7FFF];
        int vectRst2 = (rom3[0x7FF8] << 8) | rom3[0x7FF9];
        int vectNmi2 = (rom3[0x7FFE] << 8) | rom3[0x7FFF];

        // This runs after the CRC check, so an edited rt3_1b.9c or rt3_2b.12c is accepted only
        // while all four words keep exactly these values.
        if (vectNmi1 != 0x8000 || vectRst1 != 0x8565 || vectNmi2 != 0x8000 || vectRst2 != 0x8173)
        {
            return new RomLoadResult
            {
                Success = false,
                ErrorMessage = "Assinatura binária de código 6809 inválida! Os arquivos 'rt3_1b.9c' / 'rt3_2b.12c' não correspondem ao código da Rev 3 do Rolling Thunder."
            };
        }

        // 4. Sucesso total
        var extras = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Every loaded file whose name is not a spec name is returned separately, whether it came
        // from a ZIP or a folder.
        foreach (var kvp in fileMap)
        {
            if (!normalized.ContainsKey(kvp.Key))
                extras[kvp.Key] = kvp.Value;
        }

        // RomFiles and ExtraZipEntries hold the same byte arrays read above, not copies;
        // StatusTitle and IsCleanOriginalRev3 both follow isCleanOriginal.
        return new RomLoadResult
        {
            Success = true,
            IsCleanOriginalRev3 = isCleanOriginal,
            StatusTitle = isCleanOriginal ? "Rolling Thunder (Rev 3) — ROM Original Verificada" : "Rolling Thunder (Rev 3) — ROM Modificada Carregada",
            SourcePath = path,
            LoadedFromZip = isZip,
            RomFiles = normalized,
            ExtraZipEntries = extras
        };
    }

    /// <summary>
    /// Salva todas as modificações efetuadas no arquivo ZIP do MAME (Sempre criando copia automática .bak se .ZIP original estiver presente).
    /// </summary>
    public static void SaveToZip(string targetZipPath, Dictionary<string, byte[]> romFiles, Dictionary<string, byte[]>? extraEntries = null, bool backupOriginal = true)
    {
        // Criar cópia de segurança do binário original do MAME
        if (backupOriginal && File.Exists(targetZipPath))
        {
            // An existing .bak is never overwritten, so it keeps the first version backed up
            // rather than the one just before this save.
            string bakPath = targetZipPath + ".bak";
            if (!File.Exists(bakPath))
            {
                File.Copy(targetZipPath, bakPath);
            }
        }

        // The temporary file sits beside the target with a random eight-hex-digit suffix, so a
        // failed write leaves the target as it was.
        string tempZipPath = targetZipPath + ".tmp_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        try
        {
            // The using blocks close the archive before File.Move runs. Disposing a ZipArchive is
            // what writes its central directory, so moving earlier would produce an incomplete
            // ZIP.
            using (var zipStream = new FileStream(tempZipPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Create))
            {
                // Escrever ROMs principais da Rev 3
                foreach (var spec in Rev3Specs)
                {
                    // Every spec file must be in romFiles. A missing one throws after earlier
                    // entries were written, and the finally block then removes the partial
                    // temporary file.
                    if (!romFiles.TryGetValue(spec.FileName, out byte[]? data))
                        throw new InvalidOperationException("ROM obrigatória ausente ao salvar: " + spec.FileName);

                    // Entry names come from the spec, so keys in romFiles that are not spec names
                    // are not written by this loop.
                    var entry = archive.CreateEntry(spec.FileName, System.IO.Compression.CompressionLevel.Optimal);
                    using (var s = entry.Open())
                    {
                        s.Write(data, 0, data.Length);
                    }
                }

                // Escrever arquivos extras preservados do ZIP original
                if (extraEntries != null)
                {
                    // Leftover files are written after all spec files, using their dictionary keys
                    // as entry names and their bytes unchanged.
                    foreach (var kvp in extraEntries)
                    {
                        var entry = archive.CreateEntry(kvp.Key, System.IO.Compression.CompressionLevel.Optimal);
                        using (var s = entry.Open())
                        {
                            s.Write(kvp.Value, 0, kvp.Value.Length);
                        }
                    }
                }
            }

            // Substituição atômica garantida
            File.Move(tempZipPath, targetZipPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this only removes a
            // leftover from a failed save. Delete errors are swallowed so they cannot replace the
            // exception already propagating.
            if (File.Exists(tempZipPath))
            {
                try { File.Delete(tempZipPath); } catch { }
            }
        }
    }
}
