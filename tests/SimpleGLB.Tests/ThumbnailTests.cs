/*
 * Drives thumbnail generation along each path: the executable's --thumbnail switch,
 * ThumbnailHelper called directly, MainForm's thumbnail mode fed page messages, and the COM
 * ThumbnailProvider. Each instance gets a fresh temp folder holding a file that is not a model. In
 * the 64-pixel output, alpha 255 marks drawn pixels and alpha 0 marks empty ones.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;
using static SimpleGLB.Tests.TestSupport;

namespace SimpleGLB.Tests;

public class ThumbnailTests
{
    private readonly string _dir = TempDir();
    /// <summary>
    /// A property, so each read writes the model file again.
    /// </summary>
    private string Model => WriteModel(Path.Combine(_dir, "pyramid.glb"), Pyramid, PyramidIndices);
    private string Broken => Path.Combine(_dir, "broken.glb");

    public ThumbnailTests() => File.WriteAllText(Broken, "not a model");

    [Fact]
    public void ThumbnailModeDrawsTheModelWhenThePageNeverAnswers()
    {
        string png = Path.Combine(_dir, "out", "pyramid.png");
        // The out folder does not exist beforehand, and the PNG must contain both transparent and
        // drawn pixels.
        Assert.Equal(0, RunExe("--thumbnail", Model, png, "64").ExitCode);
        Assert.Contains((byte)0, Alphas(png));
        Assert.Contains((byte)255, Alphas(png));

        // Without an output path, the run exits with 1 and prints the usage line.
        var (code, output) = RunExe("--thumbnail", Model);
        Assert.Equal(1, code);
        Assert.Contains("--thumbnail <plik.glb> <wynik.png> [rozmiar]", output);
    }

    [Fact]
    public void HelperDrawsEachModelsOwnShapeAndSkipsWhatItCannotRead()
    {
        string pyramid = Path.Combine(_dir, "pyramid.png"), plank = Path.Combine(_dir, "plank.png"), broken = Path.Combine(_dir, "broken.png");
        ThumbnailHelper.GenerateThumbnail(Model, pyramid, 64);
        string gltf = WriteModel(Path.Combine(_dir, "plank.gltf"), new float[] { -2, 0, -0.3f, 2, 0, -0.3f, 2, 0, 0.3f, -2, 0, 0.3f }, new ushort[] { 0, 1, 2, 0, 2, 3 });
        ThumbnailHelper.GenerateThumbnail(gltf, plank, 64);
        Assert.Contains((byte)255, Alphas(plank));
        // Different shapes must give different alpha masks, so the shape really comes from each
        // file.
        Assert.NotEqual(Alphas(pyramid), Alphas(plank));

        ThumbnailHelper.GenerateThumbnail(Broken, broken, 64);
        // A file that cannot be read produces no PNG and raises no exception.
        Assert.False(File.Exists(broken));
    }

    [Fact]
    public void ThumbnailModeSavesWhatThePageRendersOrFallsBackOnItsError()
    {
        // Arbitrary bytes beginning with the PNG signature; the test checks that they are saved
        // unchanged, not that they decode.
        byte[] rendered = { 137, 80, 78, 71, 13, 10 };
        string png = Path.Combine(_dir, "page", "rendered.png"), fallback = Path.Combine(_dir, "fallback.png");
        OnOwnThread(() =>
        {
            using var form = new MainForm(Model, png, 64);
            var page = Page(form);
            page.Post("ready");
            page.Post("modelLoaded", ",\"fileName\":\"pyramid.glb\"");
            // After ready and modelLoaded, the second executed script must ask the page for a
            // 64-pixel render.
            Assert.Equal("window.SimpleGLBApi.renderThumbnail(64);", page.ExecutedScripts[1]);
            page.Post("thumbnailRendered", $",\"dataUrl\":\"data:image/png;base64,{Convert.ToBase64String(rendered)}\"");
        });
        Assert.Equal(rendered, File.ReadAllBytes(png));

        // A data URL with nothing decodable after its comma must still produce a drawn PNG.
        OnOwnThread(() => Page(new MainForm(Model, png, 64)).Post("thumbnailRendered", ",\"dataUrl\":\",!\""));
        Assert.Contains((byte)255, Alphas(png));

        // A thumbnailError message must also produce a drawn image.
        OnOwnThread(() => Page(new MainForm(Model, fallback, 64)).Post("thumbnailError", ",\"error\":\"WebGL\""));
        Assert.Contains((byte)255, Alphas(fallback));
    }

    [Fact]
    public void ExplorerGetsTheBitmapFromTheThumbnailProvider()
    {
        var provider = new ThumbnailProvider();
        provider.Initialize(Model, 0);
        ((IThumbnailProvider)provider).GetThumbnail(64, out IntPtr hbitmap, out var alpha);
        using (var image = Image.FromHbitmap(hbitmap)) Assert.Equal(new Size(64, 64), image.Size);
        Assert.Equal(WTS_ALPHATYPE.WTSAT_ARGB, alpha);

        provider.Initialize(Broken, 0);
        // A file that cannot be read yields no PNG, which surfaces as a COMException.
        Assert.Throws<COMException>(() => ((IThumbnailProvider)provider).GetThumbnail(64, out _, out _));
    }
}
