// SKELETON ONLY (to be replaced)
namespace RTEditor.Stubs;

public static class StandInRomSet
{
    public static Dictionary<string, byte[]> Build() => new(StringComparer.OrdinalIgnoreCase);
    public static void WriteZip(string zipPath) { }
    public static void WriteFolder(string folder) { }
    public static int Main(string[] args) => 0;
}
