/*
 * Entry point: prepares application configuration, works out a ROM path from the command line or a
 * few nearby folders, and runs the main window with it. Any exception during startup or while the
 * window runs is shown in one message box.
 */
using System;
using System.IO;
using System.Windows.Forms;
using RTEditor;

namespace RTEditor
{
    internal static class RTEditorLauncher
    {
        /// <summary>
        /// The resolved path, which may be null; it is also passed directly to the main window.
        /// </summary>
        internal static string? LaunchRomPath { get; private set; }

        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                ApplicationConfiguration.Initialize();
                // A null result is valid: the window then offers the open dialog itself.
                LaunchRomPath = GetLaunchRomPath(args);

                using MainForm form = new MainForm(LaunchRomPath);
                Application.Run(form);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Erro fatal ao iniciar o RTEditor:\n\n" + ex.ToString(),
                    "RTEditor — Erro Fatal de Inicialização",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The first argument wins when LooksLikeRomPath accepts it; otherwise four spots are tried
        /// in order, the parent and base folders each with "roms" and "mame/roms", and the first
        /// existing zip is returned.
        /// </summary>
        private static string? GetLaunchRomPath(string[] args)
        {
            if (args != null && args.Length > 0 &&
                !string.IsNullOrWhiteSpace(args[0]))
            {
                // Whitespace and surrounding quotes are removed before the path is checked.
                string candidate = args[0].Trim().Trim('"');
                if (LooksLikeRomPath(candidate))
                    return candidate;
            }

            string baseDir = AppContext.BaseDirectory;

            string labParent = Path.GetFullPath(Path.Combine(baseDir, ".."));
            foreach (string candidate in new[]
            {
                Path.Combine(labParent, "roms", "rthunder.zip"),
                Path.Combine(labParent, "mame", "roms", "rthunder.zip"),
                Path.Combine(baseDir, "roms", "rthunder.zip"),
                Path.Combine(baseDir, "mame", "roms", "rthunder.zip")
            })
            {
                if (File.Exists(candidate))
                    return candidate;
            }

            return null;
        }

        /// <summary>
        /// Accepts any existing directory, or an existing file with a .rom extension; anything
        /// else, including a missing path, falls through to the folder search.
        /// </summary>
        private static bool LooksLikeRomPath(string candidate)
        {
            return Directory.Exists(candidate) ||
                   (File.Exists(candidate) &&
                    (Path.GetFileName(candidate).Equals(
                         "code_bgaudio_gfx.rom",
                         StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(
                         Path.GetExtension(candidate),
                         ".rom",
                         StringComparison.OrdinalIgnoreCase)));
        }
    }
}
