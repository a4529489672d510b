/*
 * Drives the viewer window end to end through the TestSupport helpers. Page wraps a form's web
 * view so a test can post messages as the page would, request asset URLs and read back the scripts
 * the form ran. Each test builds a form, posts "ready" where it expects a model load, then tries
 * one way a model reaches the view: the command line, the open dialog, a drop, or folder
 * navigation. Models are written into the folder held in _dir, and the last test changes PATH to
 * catch URLs opened outside the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;
using static SimpleGLB.Tests.TestSupport;

namespace SimpleGLB.Tests;

public class ViewerTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh folder.
    /// </summary>
    private readonly string _dir = TempDir();

    [Fact]
    public void StartsTheWindowAndServesEveryFileThePageLoads()
    {
        using var form = new MainForm();
        var page = Page(form);
        Assert.Equal("Easy GLB by Lumen Works", form.Text);
        Assert.Contains("Navigating to https://app.assets/index.html", File.ReadAllText("debug.log"));

        // Crawls the scripts breadth-first from index.html. Each response body is scanned for
        // quoted relative .js paths such as './x.js' or '../y.js', which are resolved against the
        // URI that served them and then queued.
        var pending = new Queue<Uri>(new[] { new Uri("https://app.assets/index.html") });
        var served = new HashSet<Uri>();
        while (pending.Count > 0)
        {
            var uri = pending.Dequeue();
            // Add returns false for a repeat, so a module imported by several others is requested
            // only once.
            if (!served.Add(uri)) continue;
            var response = page.Request(uri.AbsoluteUri)!;
            Assert.True(response.StatusCode == 200, uri.AbsoluteUri);
            Assert.Contains(uri.AbsolutePath.EndsWith(".html") ? "text/html" : "application/javascript", response.Headers);
            foreach (Match m in Regex.Matches(new StreamReader(response.Content!).ReadToEnd(), @"['""](\.{1,2}/[\w./]+\.js)['""]"))
                pending.Enqueue(new Uri(uri, m.Groups[1].Value));
        }
        // index.html plus the four scripts reached through imports.
        Assert.Equal(5, served.Count);
        Assert.Equal(404, page.Request("https://app.assets/missing.js")!.StatusCode);

        // Extra message fields are passed as a JSON fragment that starts with a comma.
        page.Post("log", ",\"message\":\"boom at line 7\"");
        Assert.Contains("[JS LOG] boom at line 7", File.ReadAllText("debug.log"));
    }

    [Fact]
    public void OpensTheModelGivenOnTheCommandLineAndWalksItsFolderInNaturalOrder()
    {
        // A1, a2, a10 sort differently by ordinal order than by natural order, which ignores case
        // and compares digits as numbers. The .txt file must be skipped so the count stays 3.
        foreach (string name in new[] { "a10.gltf", "A1.glb", "a2.glb" }) WriteModel(Path.Combine(_dir, name), Pyramid, PyramidIndices);
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "");
        string start = Path.Combine(_dir, "a2.glb");
        using var form = new MainForm(start);
        var page = Page(form);
        // No load is sent before the page reports ready.
        Assert.Empty(Loads(page));

        page.Post("ready");
        string url = Regex.Match(Loads(page).Single(), @"loadModelFileUrl\('(https://app\.assets/localfs/[^']+)', 'a2.glb'\)").Groups[1].Value;
        var content = new MemoryStream();
        page.Request(url)!.Content!.CopyTo(content);
        Assert.Equal(File.ReadAllBytes(start), content.ToArray());
        // The position is 1-based, so a2 is second of three.
        Assert.Equal("window.SimpleGLBApi.setFolderInfo(2, 3);", page.ExecutedScripts.Last());
        page.Post("modelLoaded", ",\"fileName\":\"a2.glb\"");
        Assert.Equal("Easy GLB - a2.glb", form.Text);

        // Navigation wraps. From a2, +1 gives a10 (3), +1 more wraps to A1 (1), and -1 wraps back
        // to a10 (3).
        foreach (var (step, name, place) in new[] { (1, "a10.gltf", 3), (1, "A1.glb", 1), (-1, "a10.gltf", 3) })
        {
            page.Post("navigate", $",\"dir\":{step}");
            Assert.EndsWith($"'{name}');", Loads(page).Last());
            Assert.Equal($"window.SimpleGLBApi.setFolderInfo({place}, 3);", page.ExecutedScripts.Last());
        }
    }

    [Fact]
    public void OpensTheModelChosenInTheOpenDialog()
    {
        string model = WriteModel(Path.Combine(_dir, "chosen.glb"), Pyramid, PyramidIndices);
        using var form = new MainForm();
        var page = Page(form);
        page.Post("ready");
        // The handler is set before the modal dialog opens. Typing the path into the focused
        // control and accepting picks the file.
        OnNextDialog(dialog =>
        {
            dialog.ActiveControl.Text = model;
            dialog.AcceptButton.PerformClick();
        });
        page.Post("openFileDialog");
        // Pumps messages so the dialog handling and the load it causes finish before the assert.
        Application.DoEvents();
        Assert.EndsWith("'chosen.glb');", Loads(page).Single());
    }

    [Fact]
    public void LoadsADroppedModelAndRefusesOtherFiles()
    {
        string model = WriteModel(Path.Combine(_dir, "dropped.glb"), Pyramid, PyramidIndices), text = Path.Combine(_dir, "readme.txt");
        File.WriteAllText(text, "");
        using var form = new DropTarget();
        var page = Page(form);
        page.Post("ready");

        // Of the two dropped files, the text file is passed over and only the model loads.
        page.Post("filesDropped", "", new CoreWebView2File { Path = text }, new CoreWebView2File { Path = model });
        Assert.EndsWith("'dropped.glb');", Loads(page).Single());

        string? warning = null;
        // A drop of an unsupported file shows a message box, whose caption is kept before it
        // closes.
        OnNextDialog(dialog => { warning = dialog.Text; dialog.Close(); });
        form.Drop(text);
        Assert.Equal("Nieobsługiwany format", warning);
        form.Drop(model);
        Assert.Equal(2, Loads(page).Count);
    }

    [Fact]
    public void OpensLinksAndNewWindowsOutsideTheWindow()
    {
        // Mono 6.8 never hands a URL to xdg-open but runs a program on PATH named like it: here it plays the browser.
        string browser = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "https:", "lumenworks.example")).FullName, "about");
        File.WriteAllText(browser, $"#!/bin/sh\necho opened >> '{_dir}/opened'\n");
        Process.Start("chmod", $"+x \"{browser}\"")!.WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // Prepending makes the fake found first, and the finally block restores PATH for other
        // tests.
        Environment.SetEnvironmentVariable("PATH", _dir + ":" + path);
        try
        {
            using var form = new MainForm();
            var page = Page(form);
            page.Post("openUrl", ",\"url\":\"https://lumenworks.example/about\"");
            Assert.True(page.RequestNewWindow("https://lumenworks.example/about"));
            // Launches run on their own, so the test waits. Each launch appends one line.
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(new[] { "opened", "opened" }, File.ReadAllLines(_dir + "/opened"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    /// <summary>
    /// Exposes the protected OnDragDrop so a test can send a one-file FileDrop as the OS would.
    /// </summary>
    private class DropTarget : MainForm
    {
        public void Drop(string path) => OnDragDrop(new DragEventArgs(
            new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
    }
}
