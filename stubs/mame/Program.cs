// Stand-in for the MAME emulator, which can't be had here. It emulates nothing: the editor's
// "Salvar e Testar no MAME" (F5) starts it as `mame.exe rthunder -rompath DIR -window`; it checks
// those arguments, opens DIR/rthunder.zip and writes each entry with its size and CRC-32 to its
// output and to mame.log beside itself.
using System.IO.Compression;

namespace RTEditor.Stubs;

public static class MameStandIn
{
    public static int Main(string[] args)
    {
        if (args.Length != 4 || args[0] != "rthunder" || args[1] != "-rompath" || args[3] != "-window")
        {
            Console.Error.WriteLine("Uso: mame rthunder -rompath <pasta> -window");
            return 1;
        }

        string zipPath = Path.Combine(args[2], "rthunder.zip");
        if (!File.Exists(zipPath))
        {
            Console.Error.WriteLine("rthunder.zip não encontrado em " + args[2]);
            return 2;
        }

        var lines = new List<string> { "mame (stand-in): rthunder de " + zipPath };
        using (var archive = ZipFile.OpenRead(zipPath))
        {
            foreach (var entry in archive.Entries)
            {
                using var ms = new MemoryStream();
                using (var s = entry.Open()) s.CopyTo(ms);
                lines.Add($"{entry.FullName,-16} {ms.Length,6} bytes  CRC {Crc32(ms.ToArray()):x8}");
            }
        }

        foreach (string line in lines) Console.WriteLine(line);
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mame.log"), lines);
        return 0;
    }

    /// <summary>CRC-32 as MAME lists it (reflected polynomial 0xEDB88320).</summary>
    private static uint Crc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
