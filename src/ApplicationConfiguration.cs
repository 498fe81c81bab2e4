namespace RTEditor;

/// <summary>
/// Start-up configuration that newer Windows Forms SDKs generate; written by hand for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
