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
