using System.Reflection;
using Xunit;

namespace RTEditor.Tests;

/// <summary>The three ways to start the editor (jobs 1-3), each run to its main window and closed.</summary>
public class StartTests
{
    private static readonly Type Program = typeof(MainForm).Assembly.GetType("RTEditor.Program")!;
    private static readonly Type Launcher = typeof(MainForm).Assembly.GetType("RTEditor.RTEditorLauncher")!;

    /// <summary>Runs a Main method until its main window is shown, then closes that window.</summary>
    private static string RunMain(Type type, string[] args, params Action<Form>[] dialogs)
    {
        string status = "";
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            if (form == null || !form.Visible || Application.OpenForms.Count > 1) return;
            status = TestSupport.Field<ToolStripStatusLabel>(form, "_stsRomStatus").Text;
            form.Close();
        };
        timer.Start();
        TestSupport.WithDialogs(() => type.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { args }), dialogs);
        timer.Stop();
        return status;
    }

    private const string CleanTitle = "✔ Rolling Thunder (Rev 3) — ROM Original Verificada";

    [Fact]
    public void CommandLineLoadsTheSet()
    {
        Assert.Equal(CleanTitle, RunMain(Program, new[] { "--load", TestSupport.NewZip() }));
        // A folder given alone, as when it is dropped on the exe.
        Assert.Equal(CleanTitle, RunMain(Program, new[] { TestSupport.Folder() }));
    }

    [Fact]
    public void LauncherFindsTheSetOneLevelAboveTheExe()
    {
        string roms = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "roms"));
        Directory.CreateDirectory(roms);
        File.Copy(TestSupport.NewZip(), Path.Combine(roms, "rthunder.zip"), true);
        try
        {
            // A zip is not taken as an argument (only a folder or a *.rom), so the default is used.
            Assert.Equal(CleanTitle, RunMain(Launcher, new[] { "nothing.zip" }));
            Assert.Equal(Path.Combine(roms, "rthunder.zip"), Launcher.GetProperty("LaunchRomPath", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null));
        }
        finally { Directory.Delete(roms, true); }
    }

    [Fact]
    public void WelcomeQuestionYesOpensTheFileDialog()
    {
        string zip = TestSupport.NewZip();
        Assert.Equal(CleanTitle, RunMain(Program, new string[0],
            welcome => TestSupport.Click(welcome, "Yes"),
            open => TestSupport.ChooseFile(open, zip)));
    }
}
