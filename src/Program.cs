/*
 * Parses the command line into one of three paths. "--thumbnail <input> <output> [size]" runs the
 * form in hidden thumbnail mode. The register and unregister flags call WindowsIntegration, print
 * its message and exit with code 0 on success or 1 on failure. Any other start opens the viewer
 * window, runs startup registration in the background, and opens the first argument if it is an
 * existing .glb or .gltf file.
 */
using System;
using System.Windows.Forms;

namespace SimpleGLB;

static class Program
{
    /// <summary>
    /// WinForms and the shell's dialogs and drag and drop need the main thread to be
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length > 0)
        {
            // Flags are matched ignoring case and surrounding whitespace. An unknown flag falls
            // through to the normal viewer start.
            string mode = args[0].Trim();
            if (mode.Equals("--thumbnail", StringComparison.OrdinalIgnoreCase))
            {
                // Fewer than three arguments prints the usage text and exits with code 1.
                if (args.Length >= 3)
                {
                    string inputFile = System.IO.Path.GetFullPath(args[1]);
                    string outPng = System.IO.Path.GetFullPath(args[2]);
                    int size = 256;
                    // A missing or non-numeric size keeps the default of 256.
                    if (args.Length >= 4 && int.TryParse(args[3], out int s))
                    {
                        size = s;
                    }

                    ApplicationConfiguration.Initialize();
                    Application.Run(new MainForm(inputFile, outPng, size));
                    return;
                }
                else
                {
                    Console.WriteLine("Użycie: SimpleGLB.exe --thumbnail <plik.glb> <wynik.png> [rozmiar]");
                    Environment.Exit(1);
                }
            }
            else if (mode.Equals("--register-assoc", StringComparison.OrdinalIgnoreCase))
            {
                // No window exists here, so a zero handle is passed.
                var res = WindowsIntegration.RegisterFileAssociations(IntPtr.Zero);
                Console.WriteLine(res.Message);
                Environment.Exit(res.Success ? 0 : 1);
                return;
            }
            else if (mode.Equals("--register-thumb", StringComparison.OrdinalIgnoreCase))
            {
                var res = WindowsIntegration.RegisterThumbnailHandler();
                Console.WriteLine(res.Message);
                Environment.Exit(res.Success ? 0 : 1);
                return;
            }
            else if (mode.Equals("--unregister-assoc", StringComparison.OrdinalIgnoreCase))
            {
                // This flag removes all registrations, not only the file association.
                var res = WindowsIntegration.UnregisterAll();
                Console.WriteLine(res.Message);
                Environment.Exit(res.Success ? 0 : 1);
                return;
            }
        }

        ApplicationConfiguration.Initialize();

        // Self-heal / register file association and thumbnails on startup in background
        System.Threading.Tasks.Task.Run(() =>
        {
            // Runs on a pool thread so registration never delays the window opening. Any exception
            // is dropped.
            try { WindowsIntegration.EnsureRegisteredOnStartup(); } catch { }
        });

        string? initialFile = null;
        // A first argument that is not an existing .glb or .gltf file is ignored, and the viewer
        // opens empty.
        if (args.Length > 0 && System.IO.File.Exists(args[0]))
        {
            string ext = System.IO.Path.GetExtension(args[0]).ToLowerInvariant();
            if (ext == ".glb" || ext == ".gltf")
            {
                initialFile = System.IO.Path.GetFullPath(args[0]);
            }
        }

        Application.Run(new MainForm(initialFile));
    }
}
