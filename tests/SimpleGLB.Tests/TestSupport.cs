/*
 * Shared helpers build small glTF models, run the built executable, drive MainForm's WebView2 page
 * from the test side, and answer modal dialogs or host thumbnail-mode forms in a message loop of
 * their own. Parallel runs are switched off so tests that change the same registry keys or
 * WinForms state never overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleGLB.Tests;

internal static class TestSupport
{
    /// <summary>
    /// A square base at y 0 with an apex at (0,2,0). The indices make four sides plus two base
    /// triangles, 18 indices in all.
    /// </summary>
    public static readonly float[] Pyramid = { -1, 0, -1, 1, 0, -1, 1, 0, 1, -1, 0, 1, 0, 2, 0 };
    public static readonly ushort[] PyramidIndices = { 0, 1, 4, 1, 2, 4, 2, 3, 4, 3, 0, 4, 0, 2, 1, 0, 3, 2 };

    // The stand-in's page side of the form's WebView2.
    public static CoreWebView2 Page(MainForm form) => form.Controls.OfType<WebView2>().Single().CoreWebView2;

    /// <summary>
    /// more is inserted raw before the closing brace, so it must start with a comma. Post("ready")
    /// sends {"type":"ready"}.
    /// </summary>
    public static void Post(this CoreWebView2 page, string type, string more = "", params object[] objects)
        => page.PostWebMessage($"{{\"type\":\"{type}\"{more}}}", objects);

    public static List<string> Loads(CoreWebView2 page) => page.ExecutedScripts.Where(s => s.Contains("loadModelFileUrl")).ToList();

    public static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SimpleGLB.Tests", Guid.NewGuid().ToString("N"))).FullName;

    // A .glb, or a .gltf with its buffer in a .bin beside it: one mesh of the given triangles.
    public static string WriteModel(string path, float[] positions, ushort[] indices)
    {
        // The floats come first and the ushort indices straight after, padded with zeros to a
        // multiple of 4. For the pyramid that is 60 + 36 = 96 bytes, already aligned.
        var bin = positions.SelectMany(f => BitConverter.GetBytes(f)).Concat(indices.SelectMany(i => BitConverter.GetBytes(i))).ToList();
        while (bin.Count % 4 != 0) bin.Add(0);
        bool glb = path.EndsWith(".glb");
        string binName = Path.GetFileNameWithoutExtension(path) + ".bin";
        // The node's translation tests the world transform, and the second accessor's byteOffset
        // points at the index bytes right after the floats in the shared view.
        string json = "{\"asset\":{\"version\":\"2.0\"},\"nodes\":[{\"mesh\":0,\"translation\":[5,0,0]}]," +
            "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1}]}]," +
            $"\"buffers\":[{{\"byteLength\":{bin.Count}{(glb ? "" : $",\"uri\":\"{binName}\"")}}}]," +
            $"\"bufferViews\":[{{\"buffer\":0,\"byteLength\":{bin.Count}}}],\"accessors\":[{{\"bufferView\":0,\"componentType\":5126," +
            $"\"count\":{positions.Length / 3},\"type\":\"VEC3\"}},{{\"bufferView\":0,\"byteOffset\":{positions.Length * 4},\"componentType\":5123,\"count\":{indices.Length},\"type\":\"SCALAR\"}}]}}";
        // Pads with spaces to a multiple of 4 bytes, as the GLB JSON chunk requires. A
        // 101-character JSON becomes 104.
        byte[] chunk = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
        if (!glb)
        {
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(path)!, binName), bin.ToArray());
            File.WriteAllBytes(path, chunk);
            return path;
        }
        using var w = new BinaryWriter(File.Create(path));
        // The total length is both chunks plus 28 bytes: the 12-byte file header and the two
        // 8-byte chunk headers.
        w.Write(0x46546C67u); w.Write(2); w.Write(28 + chunk.Length + bin.Count);
        w.Write(chunk.Length); w.Write(0x4E4F534Au); w.Write(chunk);
        w.Write(bin.Count); w.Write(0x004E4942u); w.Write(bin.ToArray());
        return path;
    }

    // Runs the built SimpleGLB.exe as a user would from a shell (under Mono, Process runs an .exe with mono).
    public static (int ExitCode, string Output) RunExe(params string[] args)
    {
        var start = new ProcessStartInfo(typeof(MainForm).Assembly.Location, string.Join(" ", args.Select(a => $"\"{a}\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        using var process = Process.Start(start)!;
        // Reading all output before WaitForExit keeps a full pipe from blocking the child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    // Answers the next modal dialog (a message box, the Open dialog) from inside its modal loop.
    public static void OnNextDialog(Action<Form> answer)
    {
        // A WinForms timer still ticks inside a modal dialog's loop. It polls every 200 ms and
        // disposes itself on the first modal form it finds, so it answers only once.
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
            if (dialog == null) return;
            timer.Dispose();
            answer(dialog);
        };
        timer.Start();
    }

    // A thumbnail-mode form's timer and Application.Exit stay on a thread of its own, in a message loop that Exit ends.
    public static void OnOwnThread(Action action)
    {
        Exception? error = null;
        // action runs in the Load event of a throwaway form under Application.Run. The loop ends
        // only through Application.Exit, so the action's form must end it, or Join never returns.
        var thread = new Thread(() =>
        {
            var loop = new Form();
            loop.Load += (s, e) => { try { action(); } catch (Exception ex) { error = ex; Application.Exit(); } };
            Application.Run(loop);
        });
        thread.Start();
        thread.Join();
        // An exception from the action ends the loop and is rethrown on the calling thread,
        // wrapping the original.
        if (error != null) throw new Exception(error.Message, error);
    }

    public static List<byte> Alphas(string png)
    {
        using var bitmap = new Bitmap(png);
        Assert.Equal(new Size(64, 64), bitmap.Size);
        // Alpha of every pixel, row by row; the size check makes the caller's 64 argument part of
        // each test.
        return Enumerable.Range(0, 64 * 64).Select(i => bitmap.GetPixel(i % 64, i / 64).A).ToList();
    }
}
