using System.Reflection;
using RTEditor.Core;
using RTEditor.Stubs;
using Xunit;

// WinForms under Mono is not safe across threads: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RTEditor.Tests;

/// <summary>
/// Stand-in ROM sets written to a temporary folder, and access to MainForm's private parts as the
/// program builds them.
/// </summary>
internal static class TestSupport
{
    private static string? _zip;
    private static string? _folder;

    public static string TempDir(string name)
    {
        string dir = Path.Combine(Path.GetTempPath(), "RTEditorTests", name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A fresh copy of the stand-in set as rthunder.zip in a folder of its own.</summary>
    public static string NewZip()
    {
        _zip ??= WriteZipOnce();
        string path = Path.Combine(TempDir("zip"), "rthunder.zip");
        File.Copy(_zip, path);
        return path;
    }

    private static string WriteZipOnce()
    {
        string path = Path.Combine(TempDir("master"), "rthunder.zip");
        StandInRomSet.WriteZip(path);
        return path;
    }

    public static string Folder()
    {
        if (_folder == null)
        {
            _folder = TempDir("folder");
            StandInRomSet.WriteFolder(_folder);
        }
        return _folder;
    }

    public static RtProject LoadProject(string path)
    {
        var load = RomValidator.LoadAndValidateRev3(path);
        Assert.True(load.Success, load.ErrorMessage);
        return LevelSerializer.LoadProject(load);
    }

    /// <summary>A MainForm built as Program builds it, with the stand-in zip loaded.</summary>
    public static MainForm NewLoadedForm(string? zip = null)
    {
        var form = new MainForm(null);
        Assert.True(form.TryLoadRomFromPath(zip ?? NewZip()));
        return form;
    }

    /// <summary>
    /// Runs <paramref name="action"/>; each dialog that opens meanwhile is handed, in turn, to the
    /// next of <paramref name="answers"/>, which must close it. Returns the dialogs' titles.
    /// </summary>
    public static List<string> WithDialogs(Action action, params Action<Form>[] answers)
    {
        var seen = new List<Form>();
        // A timer ticks inside every modal loop; a dialog is answered again until it has closed.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (f is MainForm || !f.Visible) continue;
                if (!seen.Contains(f)) seen.Add(f);
                answers[seen.IndexOf(f)](f);
            }
        };
        timer.Start();
        try { action(); }
        finally { timer.Stop(); }
        return seen.Select(f => f.Text).ToList();
    }

    /// <summary>Clicks the button with this text in a dialog.</summary>
    public static void Click(Form dialog, string text) => Controls(dialog).OfType<Button>().First(b => b.Text == text).PerformClick();

    /// <summary>Answers a file dialog with a path, as a user typing it and pressing Open/Save.</summary>
    public static void ChooseFile(Form dialog, string path)
    {
        Controls(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        Click(dialog, dialog.Controls.OfType<Button>().Any(b => b.Text == "Save") ? "Save" : "Open");
    }

    public static IEnumerable<Control> Controls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

    public static T Field<T>(object owner, string name)
    {
        var f = owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
                ?? throw new MissingFieldException(owner.GetType().Name, name);
        return (T)f.GetValue(owner)!;
    }

    public static object? Call(object owner, string method, params object?[] args)
    {
        var m = owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
                ?? throw new MissingMethodException(owner.GetType().Name, method);
        return m.Invoke(owner, args);
    }
}
