/*
 * Each public action runs inside Run, which turns any exception into a (false, message) pair
 * instead of throwing. The Is…Registered checks compare the stored open command and CodeBase with
 * the current executable's path, case-insensitively. Entries written from another path therefore
 * count as not registered, and EnsureRegisteredOnStartup rewrites exactly those entries.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SimpleGLB;

// Rejestracja w HKEY_CURRENT_USER\Software\Classes: skojarzenie plików .glb/.gltf i podgląd miniatur w Eksploratorze.
public static class WindowsIntegration
{
    /// <summary>
    /// SetValue and GetValue prefix HKCU paths with this; the DeleteSubKeyTree and OpenSubKey calls
    /// add it themselves.
    /// </summary>
    private const string Classes = @"Software\Classes\";
    private const string ProgId = "SimpleGLB.Model";
    /// <summary>
    /// This GUID is the IThumbnailProvider interface id declared in ThumbnailProvider.cs; under an
    /// extension's ShellEx key it names that extension's thumbnail handler.
    /// </summary>
    private const string ThumbnailShellEx = @"\ShellEx\{e357fccd-a995-4576-b01f-234630154e96}";
    private const string ClsidKey = @"CLSID\" + ThumbnailProvider.ClassId;
    private static readonly string[] Extensions = { ".glb", ".gltf" };

    private static string ExePath => Assembly.GetExecutingAssembly().Location;
    /// <summary>
    /// The shell replaces %1 with the opened file. Both parts are quoted so paths with spaces
    /// survive.
    /// </summary>
    private static string OpenCommand => $"\"{ExePath}\" \"%1\"";
    private static string CodeBase => new Uri(ExePath).AbsoluteUri;

    /// <summary>
    /// Writes the ProgId and its command first, then sets each extension's default value to it,
    /// replacing any other ProgId there, and lists it under OpenWithProgids as an empty value.
    /// </summary>
    public static (bool Success, string Message) RegisterFileAssociations(IntPtr owner, string? filePath = null) =>
        Run("Pliki .glb i .gltf otwierają się teraz w Easy GLB.", "Nie udało się zarejestrować skojarzenia plików", () =>
        {
            SetValue(ProgId, "", "Model 3D (Easy GLB)");
            SetValue(ProgId + @"\DefaultIcon", "", $"\"{ExePath}\",0");
            SetValue(ProgId + @"\shell\open\command", "", OpenCommand);
            foreach (string ext in Extensions)
            {
                SetValue(ext, "", ProgId);
                SetValue(ext + @"\OpenWithProgids", ProgId, "");
            }
        });

    public static (bool Success, string Message) UnregisterFileAssociations() =>
        Run("Skojarzenie plików .glb i .gltf zostało usunięte.", "Nie udało się usunąć skojarzenia plików", () =>
        {
            // The false argument makes a missing key no error, so unregistering twice succeeds.
            Registry.CurrentUser.DeleteSubKeyTree(Classes + ProgId, false);
            foreach (string ext in Extensions)
            {
                using var key = Registry.CurrentUser.OpenSubKey(Classes + ext, true);
                if (key == null) continue;
                // The default value is cleared only while it still names this ProgId, so an
                // extension since claimed by another program keeps its owner.
                if (key.GetValue("") as string == ProgId) key.DeleteValue("", false);
                using var openWith = key.OpenSubKey("OpenWithProgids", true);
                openWith?.DeleteValue(ProgId, false);
            }
        });

    public static (bool Success, string Message) RegisterThumbnailHandler() =>
        Run("Miniatury modeli w Eksploratorze zostały włączone.", "Nie udało się zarejestrować miniatur", () =>
        {
            SetValue(ClsidKey, "", "Easy GLB - miniatury");
            // Written as a DWORD 1; it asks the shell to load this handler without its isolation
            // host process.
            SetValue(ClsidKey, "DisableProcessIsolation", 1);
            string server = ClsidKey + @"\InprocServer32";
            // With mscoree.dll as the in-process server, the Class, Assembly, RuntimeVersion and
            // CodeBase values tell the .NET Framework runtime which managed class to create and
            // from which file.
            SetValue(server, "", "mscoree.dll");
            SetValue(server, "ThreadingModel", "Both");
            SetValue(server, "Class", typeof(ThumbnailProvider).FullName!);
            SetValue(server, "Assembly", typeof(ThumbnailProvider).Assembly.FullName!);
            SetValue(server, "RuntimeVersion", RuntimeEnvironment.GetSystemVersion());
            SetValue(server, "CodeBase", CodeBase);
            foreach (string ext in Extensions)
            {
                SetValue(ext + ThumbnailShellEx, "", ThumbnailProvider.ClassId);
            }
        });

    public static (bool Success, string Message) UnregisterThumbnails() =>
        Run("Miniatury modeli w Eksploratorze zostały wyłączone.", "Nie udało się wyrejestrować miniatur", () =>
        {
            Registry.CurrentUser.DeleteSubKeyTree(Classes + ClsidKey, false);
            foreach (string ext in Extensions)
            {
                // A ShellEx entry is deleted only while it names this class, leaving another
                // program's handler in place.
                if (GetValue(ext + ThumbnailShellEx) == ThumbnailProvider.ClassId)
                    Registry.CurrentUser.DeleteSubKeyTree(Classes + ext + ThumbnailShellEx, false);
            }
        });

    public static (bool Success, string Message) UnregisterAll()
    {
        var files = UnregisterFileAssociations();
        var thumbnails = UnregisterThumbnails();
        // Both steps run even if the first fails, and the first failure's message is the one
        // returned.
        return !files.Success ? files : !thumbnails.Success ? thumbnails : (true, "Usunięto wszystkie rejestracje Easy GLB.");
    }

    public static bool IsFileAssociationRegistered() =>
        SameText(GetValue(ProgId + @"\shell\open\command"), OpenCommand) && Array.TrueForAll(Extensions, ext => GetValue(ext) == ProgId);

    public static bool IsThumbnailRegistered() =>
        SameText(GetValue(ClsidKey + @"\InprocServer32", "CodeBase"), CodeBase) &&
        Array.TrueForAll(Extensions, ext => GetValue(ext + ThumbnailShellEx) == ThumbnailProvider.ClassId);

    // Program przeniesiony lub zaktualizowany: wpisy wskazujące inny plik .exe rejestrujemy na nowo.
    public static void EnsureRegisteredOnStartup()
    {
        string? command = GetValue(ProgId + @"\shell\open\command");
        // Re-registers only when a command exists and names another executable; when nothing is
        // registered, nothing is added.
        if (command != null && !SameText(command, OpenCommand)) RegisterFileAssociations(IntPtr.Zero);

        string? codeBase = GetValue(ClsidKey + @"\InprocServer32", "CodeBase");
        if (codeBase != null && !SameText(codeBase, CodeBase)) RegisterThumbnailHandler();
    }

    /// <summary>
    /// Returns done on success, or failed followed by the exception message.
    /// </summary>
    private static (bool Success, string Message) Run(string done, string failed, Action action)
    {
        try
        {
            action();
            return (true, done);
        }
        catch (Exception ex)
        {
            return (false, $"{failed}: {ex.Message}");
        }
    }

    private static void SetValue(string key, string name, object value)
    {
        // CreateSubKey creates any missing keys along the path and opens the key for writing.
        using var k = Registry.CurrentUser.CreateSubKey(Classes + key);
        k.SetValue(name, value);
    }

    private static string? GetValue(string key, string name = "")
    {
        using var k = Registry.CurrentUser.OpenSubKey(Classes + key);
        // A missing key or a value that is not a string gives null.
        return k?.GetValue(name) as string;
    }

    /// <summary>
    /// null never equals a path, so a missing entry counts as different.
    /// </summary>
    private static bool SameText(string? a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
