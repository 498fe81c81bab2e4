using RTEditor.UI;

namespace RTEditor;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Uso: RTEditor.exe [--load <caminho>] ; atalho -r. Um caminho posicional também é
        // aceito, o que permite abrir o projeto arrastando a pasta sobre o RTEditor.exe.
        string? load = null;
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            // The last matching argument wins. The value after --load is not skipped, so the next
            // pass tests it again as a positional path. A trailing --load with no value is
            // ignored.
            if ((a == "--load" || a == "-r") && i + 1 < args.Length)
            {
                load = args[i + 1];
            }
            // Qualquer caminho posicional que exista é tratado como "carregar" – seja uma
            // pasta (arrastar a pasta sobre o RTEditor.exe) ou um arquivo.
            else if (File.Exists(args[i]) || Directory.Exists(args[i]))
            {
                load = args[i];
            }
        }
        Application.Run(new MainForm(load));
        return 0;
    }
}
