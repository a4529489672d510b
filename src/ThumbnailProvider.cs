/*
 * Serves Explorer's thumbnail request through the shell's COM interfaces. The shell first passes
 * the file path to Initialize. GetThumbnail then runs this program's own executable with
 * --thumbnail, reads the PNG that process writes to a temp file, and returns it as an HBITMAP with
 * alpha.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SimpleGLB;

[ComImport, Guid("b7d14566-0509-4cce-a71f-0a554233bd9b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IInitializeWithFile
{
    void Initialize([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, uint grfMode);
}

[ComImport, Guid("e357fccd-a995-4576-b01f-234630154e96"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IThumbnailProvider
{
    void GetThumbnail(uint cx, out IntPtr phbmp, out WTS_ALPHATYPE pdwAlpha);
}

public enum WTS_ALPHATYPE { WTSAT_UNKNOWN, WTSAT_RGB, WTSAT_ARGB }

// Miniatury dla Eksploratora: uruchamia ten program w trybie --thumbnail i oddaje gotowy PNG jako HBITMAP.
[ComVisible(true), Guid("29d13ad3-6241-426c-b5d2-b8fc9952e3d5"), ClassInterface(ClassInterfaceType.None)]
public class ThumbnailProvider : IInitializeWithFile, IThumbnailProvider
{
    public const string ClassId = "{29d13ad3-6241-426c-b5d2-b8fc9952e3d5}";
    private const int E_FAIL = unchecked((int)0x80004005);

    private string? _filePath;

    public void Initialize(string pszFilePath, uint grfMode)
    {
        _filePath = pszFilePath;
    }

    public void GetThumbnail(uint cx, out IntPtr phbmp, out WTS_ALPHATYPE pdwAlpha)
    {
        // A fresh GUID in the name keeps concurrent requests from sharing one temp file.
        string pngPath = Path.Combine(Path.GetTempPath(), $"SimpleGLB_{Guid.NewGuid():N}.png");
        try
        {
            var start = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, $"--thumbnail \"{_filePath}\" \"{pngPath}\" {cx}")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(start))
            {
                // A child that runs past 15 seconds is killed. A killed or failed child leaves no
                // PNG, and that becomes a COMException carrying E_FAIL.
                if (!process.WaitForExit(15000)) process.Kill();
            }

            if (!File.Exists(pngPath)) throw new COMException("Nie powstała miniatura: " + _filePath, E_FAIL);
            // Disposal at the end of the try block releases the Bitmap's lock on the file before
            // finally deletes it.
            using var bitmap = new Bitmap(pngPath);
            // The HBITMAP is a separate GDI object handed to the caller; disposing the Bitmap does
            // not free it.
            phbmp = bitmap.GetHbitmap(Color.Transparent);
            pdwAlpha = WTS_ALPHATYPE.WTSAT_ARGB;
        }
        finally
        {
            // A failed delete is ignored so it cannot replace the result or the exception of the
            // try block.
            try { File.Delete(pngPath); } catch { }
        }
    }
}
