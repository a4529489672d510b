using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SimpleGLB;

/// <summary>
/// One form serves both modes, and _isThumbnailMode, fixed in the constructor, decides which branch
/// each handler takes.
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// Passed to DwmSetWindowAttribute together with an int value of 1 in the constructor's
    /// windowed branch.
    /// </summary>
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    /// <summary>
    /// Virtual URL root for files on local disk. LoadModelFile builds URLs under it, and
    /// WebResourceRequested maps them back to Windows paths, so both sides must agree on this exact
    /// prefix.
    /// </summary>
    private const string LOCALFS_PREFIX = "https://app.assets/localfs/";

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>
    /// Used only as the comparer in GetSiblingModels. It gives natural, number-aware ordering, so
    /// "2.glb" sorts before "10.glb".
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string x, string y);

    private readonly WebView2 _webView;
    /// <summary>
    /// The file given at startup. It is loaded on "ready", passed to file-association registration,
    /// and used as the input for the fallback thumbnail.
    /// </summary>
    private readonly string? _initialFilePath;
    /// <summary>
    /// Set only by LoadModelFile to the full path of the model last sent to the page.
    /// NavigateFolder and the open dialog both work from it.
    /// </summary>
    private string? _currentFilePath;

    private readonly string? _thumbnailOutputPath;
    private readonly int _thumbnailSize;
    private readonly bool _isThumbnailMode;

    /// <summary>
    /// Gate for LoadModelFile. It stays false until the page posts "ready", because before that
    /// window.SimpleGLBApi cannot be relied on to exist.
    /// </summary>
    private bool _isEngineReady = false;
    /// <summary>
    /// Created only in thumbnail mode and null otherwise, which is why it is always used with ?.
    /// outside the constructor.
    /// </summary>
    private System.Windows.Forms.Timer? _timeoutTimer;

    private void Log(string msg)
    {
        try
        {
            // Appends to debug.log in the current working directory with a millisecond timestamp.
            // Any I/O error is swallowed, so logging can never throw into a caller.
            System.IO.File.AppendAllText("debug.log", $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
        }
        catch { }
    }

    public MainForm(string? filePath = null, string? thumbnailOutput = null, int thumbnailSize = 256)
    {
        _initialFilePath = filePath;
        _thumbnailOutputPath = thumbnailOutput;
        _thumbnailSize = thumbnailSize;
        // An empty output path counts as no thumbnail mode, so the form opens as a normal window.
        _isThumbnailMode = !string.IsNullOrEmpty(thumbnailOutput);
        Log($"MainForm ctor. isThumbnailMode: {_isThumbnailMode}, filePath: {filePath}, out: {thumbnailOutput}");

        if (_isThumbnailMode)
        {
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // Places the borderless form far off-screen and sizes it to the thumbnail. The page
            // still renders at that size, but nothing shows on the desktop.
            Location = new Point(-30000, -30000);
            Size = new Size(thumbnailSize, thumbnailSize);
            
            // A safety net of 6000 ms. If neither "thumbnailRendered" nor "thumbnailError" arrives
            // in time, the tick hands the job to ThumbnailHelper.GenerateThumbnail and exits. The
            // message handlers stop this timer before exiting so the fallback does not also run.
            _timeoutTimer = new System.Windows.Forms.Timer { Interval = 6000 };
            _timeoutTimer.Tick += (s, e) =>
            {
                Log("TimeoutTimer fired! Falling back to fast-path.");
                _timeoutTimer.Stop();
                if (!string.IsNullOrEmpty(_initialFilePath) && !string.IsNullOrEmpty(_thumbnailOutputPath))
                {
                    ThumbnailHelper.GenerateThumbnail(_initialFilePath, _thumbnailOutputPath, _thumbnailSize);
                }
                Application.Exit();
            };
            _timeoutTimer.Start();
        }
        else
        {
            Text = "Easy GLB by Lumen Works";
            Size = new Size(1280, 800);
            MinimumSize = new Size(380, 280);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(18, 18, 20);

            // Reading Handle here forces the native window to be created, so the DWM call has a
            // real window to act on.
            int enableDark = 1;
            DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref enableDark, 4);
        }

        try
        {
            // Icon loading is best effort. If the resource is missing or the data is bad, the form
            // simply keeps its default icon.
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico");
            if (stream != null)
            {
                Icon = new Icon(stream);
            }
        }
        catch { }

        _webView = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Color.FromArgb(18, 18, 20)
        };
        Controls.Add(_webView);

        // Drag & drop
        AllowDrop = true;
        DragEnter += MainForm_DragEnter;
        DragDrop += MainForm_DragDrop;

        // Fire-and-forget is acceptable here because InitializeWebViewAsync catches its own
        // exceptions and logs them. It also shows a message box or exits, depending on the mode.
        _ = InitializeWebViewAsync();
    }

    private async Task InitializeWebViewAsync()
    {
        try
        {
            Log("InitializeWebViewAsync starting...");
            // A fixed profile folder under LocalApplicationData, shared by the windowed run and
            // the thumbnail run.
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SimpleGLB", "WebViewProfile");
            
            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            Log("CoreWebView2Environment created. Calling EnsureCoreWebView2Async...");
            await _webView.EnsureCoreWebView2Async(env);
            Log("EnsureCoreWebView2Async finished.");

            // Turns off the built-in context menus, status bar and dev tools, so the page controls
            // all of its own UI.
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;

            // Handle new window requests (target="_blank")
            _webView.CoreWebView2.NewWindowRequested += (s, args) =>
            {
                // Setting Handled stops WebView2 from opening its own popup. The link is then
                // opened by the shell's default handler instead, and any launch failure is
                // ignored.
                args.Handled = true;
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(args.Uri) { UseShellExecute = true });
                }
                catch { }
            };

            // Without this filter WebResourceRequested would never fire. The app.assets host does
            // not exist, so every page, script and model request under it has to be answered by
            // the handler.
            _webView.CoreWebView2.AddWebResourceRequestedFilter("https://app.assets/*", CoreWebView2WebResourceContext.All);

            _webView.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
            _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

            _webView.CoreWebView2.NavigationCompleted += (s, e) =>
            {
                Log($"NavigationCompleted: isSuccess={e.IsSuccess}, status={e.WebErrorStatus}");
            };

            Log("Navigating to https://app.assets/index.html");
            // Called only after all handlers are attached, so the very first request for
            // index.html already goes through the filter.
            _webView.CoreWebView2.Navigate("https://app.assets/index.html");
        }
        catch (Exception ex)
        {
            Log($"InitializeWebViewAsync EXCEPTION: {ex}");
            // A failure here means no viewer at all. The windowed mode reports it to the user,
            // while thumbnail mode exits at once instead of waiting for the timeout.
            if (!_isThumbnailMode)
            {
                MessageBox.Show($"Nie udało się uruchomić silnika WebView2: {ex.Message}", "Błąd SimpleGLB", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                Application.Exit();
            }
        }
    }

    /// <summary>
    /// Routes intercepted requests by URL shape. A localfile?path= URL streams one file, a localfs
    /// URL streams a path rebuilt from its segments, and anything else is matched against the
    /// embedded resources. Each branch that sets e.Response returns, and the last branch always
    /// sets one.
    /// </summary>
    private void CoreWebView2_WebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var uri = e.Request.Uri;
        Log($"WebResourceRequested: {uri}");
        
        // Handle streaming local file for main viewer
        if (uri.StartsWith("https://app.assets/localfile?path=", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Everything after "path=" is treated as one escaped full path, for example
                // path=C%3A%5Cm%5Ca.glb becomes C:\m\a.glb.
                string encodedPath = uri.Substring("https://app.assets/localfile?path=".Length);
                string filePath = Uri.UnescapeDataString(encodedPath);
                // If the file is missing or opening fails, no response is set here. The request
                // then continues to the checks below.
                if (File.Exists(filePath))
                {
                    var fileStream = File.OpenRead(filePath);
                    string contentType = GetContentType(filePath);
                    e.Response = _webView.CoreWebView2.Environment.CreateWebResourceResponse(
                        fileStream, 200, "OK", $"Content-Type: {contentType}\r\nAccess-Control-Allow-Origin: *");
                    return;
                }
            }
            catch (Exception ex)
            {
                Log("localfile stream error: " + ex.Message);
            }
        }

        // Handle local files streamed via the virtual localfs path
        if (uri.StartsWith(LOCALFS_PREFIX, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                string relativePath = uri.Substring(LOCALFS_PREFIX.Length);
                // Drops any query or fragment before building the path, so a cache-busting suffix
                // such as "?v=2" does not become part of the file name.
                int queryIdx = relativePath.IndexOfAny(new[] { '?', '#' });
                if (queryIdx >= 0) relativePath = relativePath.Substring(0, queryIdx);
                // Each segment is unescaped separately and then joined with '\'. For example,
                // C%3A/Models/a%20b.glb gives "C:", "Models" and "a b.glb", which join into
                // C:\Models\a b.glb. Because each segment is unescaped on its own, an escaped '/'
                // inside a name stays within its segment.
                string windowsPath = string.Join(Path.DirectorySeparatorChar.ToString(), relativePath.Split('/').Select(Uri.UnescapeDataString));
                if (File.Exists(windowsPath))
                {
                    var fileStream = File.OpenRead(windowsPath);
                    e.Response = _webView.CoreWebView2.Environment.CreateWebResourceResponse(
                        fileStream, 200, "OK", $"Content-Type: {GetContentType(windowsPath)}\r\nAccess-Control-Allow-Origin: *");
                }
                else
                {
                    Log("localfs not found: " + windowsPath);
                    // This branch always answers, with 200, 404 or 500, and returns. A localfs URL
                    // therefore never falls through to the embedded resource lookup.
                    e.Response = _webView.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
                }
            }
            catch (Exception ex)
            {
                Log("localfs error: " + ex.Message);
                e.Response = _webView.CoreWebView2.Environment.CreateWebResourceResponse(null, 500, "Error", "");
            }
            return;
        }

        string fileName = uri.Replace("https://app.assets/", "");
        if (string.IsNullOrEmpty(fileName))
        {
            fileName = "index.html";
        }

        // Manifest resource names use dots instead of folders, so "js/app.js" is also tried as
        // "js.app.js".
        string resourceName = fileName.Replace('/', '.');

        // Szukamy zasobów EmbeddedResource
        var assembly = Assembly.GetExecutingAssembly();
        Stream? stream = null;

        var resourceNames = assembly.GetManifestResourceNames();
        // The first match in manifest order wins. The checks are an exact match with the raw or
        // dotted name, a match on the dotted-name suffix, and the same suffix match after turning
        // underscores in the resource name into dots. A loose suffix can therefore match an
        // unintended resource if two names end alike.
        foreach (var name in resourceNames)
        {
            // W .csproj nazwy będą wyglądały "SimpleGLB.Resources.index.html" lub z podkreślnikami "SimpleGLB.Resources.assets_three_0_160_0_build_three_module_min_js"
            if (name.Equals(fileName, StringComparison.OrdinalIgnoreCase) ||
                name.Equals(resourceName, StringComparison.OrdinalIgnoreCase) ||
                name.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase) ||
                name.Replace('_', '.').EndsWith(resourceName, StringComparison.OrdinalIgnoreCase)) 
            {
                stream = assembly.GetManifestResourceStream(name);
                break;
            }
        }

        if (stream != null)
        {
            string contentType = GetContentType(fileName);
            e.Response = _webView.CoreWebView2.Environment.CreateWebResourceResponse(
                stream,
                200,
                "OK",
                $"Content-Type: {contentType}\r\nAccess-Control-Allow-Origin: *");
        }
        else
        {
            // Lists every resource name in the log, so a mismatch between the URL and the manifest
            // name can be seen directly.
            Log($"Resource NOT found: '{fileName}' (tried '{resourceName}'). Available resources: [{string.Join(", ", resourceNames)}]");
            e.Response = _webView.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        }
    }

    /// <summary>
    /// Picks the type from the file suffix only, ignoring case. Unknown suffixes, and URLs that
    /// still carry a query string, get application/octet-stream.
    /// </summary>
    private static string GetContentType(string path)
    {
        if (path.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) return "text/html; charset=utf-8";
        if (path.EndsWith(".css", StringComparison.OrdinalIgnoreCase)) return "text/css; charset=utf-8";
        if (path.EndsWith(".js", StringComparison.OrdinalIgnoreCase)) return "application/javascript; charset=utf-8";
        if (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return "image/png";
        if (path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)) return "image/jpeg";
        if (path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) return "image/svg+xml";
        if (path.EndsWith(".glb", StringComparison.OrdinalIgnoreCase)) return "model/gltf-binary";
        if (path.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase)) return "model/gltf+json";
        if (path.EndsWith(".wasm", StringComparison.OrdinalIgnoreCase)) return "application/wasm";
        if (path.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)) return "image/webp";
        if (path.EndsWith(".ktx2", StringComparison.OrdinalIgnoreCase)) return "image/ktx2";
        return "application/octet-stream";
    }

    /// <summary>
    /// Dispatches page messages by their "type" field. A missing required property or malformed
    /// JSON throws, and the outer catch only logs it, so a bad message never reaches the form's
    /// caller.
    /// </summary>
    private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            string json = e.WebMessageAsJson;
            Log("WebMessageReceived: " + json);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string type = root.GetProperty("type").GetString() ?? "";

            switch (type)
            {
                case "log":
                    Log("[JS LOG] " + root.GetProperty("message").GetString());
                    break;

                case "ready":
                    // The initial file is loaded only here, once the page can accept it. If the
                    // page posts "ready" again, the same file is loaded again.
                    _isEngineReady = true;
                    if (!string.IsNullOrEmpty(_initialFilePath) && File.Exists(_initialFilePath))
                    {
                        LoadModelFile(_initialFilePath);
                    }
                    break;

                case "modelLoaded":
                    string fileName = root.GetProperty("fileName").GetString() ?? "";
                    if (!_isThumbnailMode)
                    {
                        Text = "Easy GLB - " + fileName;
                    }
                    else
                    {
                        Log($"Model loaded! Calling renderThumbnail({_thumbnailSize})...");
                        // In thumbnail mode a loaded model triggers the render at once. The result
                        // comes back as a "thumbnailRendered" or "thumbnailError" message.
                        _webView.CoreWebView2.ExecuteScriptAsync($"window.SimpleGLBApi.renderThumbnail({_thumbnailSize});");
                    }
                    break;

                case "thumbnailRendered":
                    Log("thumbnailRendered received!");
                    string dataUrl = root.GetProperty("dataUrl").GetString() ?? "";
                    // The data URL has the form "data:image/png;base64,<payload>". Only the text
                    // after the first comma is decoded, and a URL without a comma writes nothing.
                    if (!string.IsNullOrEmpty(_thumbnailOutputPath) && dataUrl.Contains(","))
                    {
                        string base64Data = dataUrl.Substring(dataUrl.IndexOf(',') + 1);
                        byte[] pngBytes = Convert.FromBase64String(base64Data);
                        
                        // Zapisz bezpośrednio na dysk
                        string? dir = Path.GetDirectoryName(_thumbnailOutputPath);
                        // Creates the output folder if needed. A bare file name has no directory
                        // part and is written relative to the working directory.
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        File.WriteAllBytes(_thumbnailOutputPath, pngBytes);
                        Log($"Thumbnail successfully saved to {_thumbnailOutputPath} ({pngBytes.Length} bytes)");
                    }
                    // The app exits on this message whether or not a file was written. The timer
                    // is stopped first so its fallback cannot run during shutdown.
                    _timeoutTimer?.Stop();
                    Application.Exit();
                    break;

                case "thumbnailError":
                    string errorMsg = root.TryGetProperty("error", out var errProp) ? (errProp.GetString() ?? "") : "unknown";
                    Log("thumbnailError from JS: " + errorMsg);
                    _timeoutTimer?.Stop();
                    // FALLBACK: wygeneruj miniaturę przez ThumbnailHelper
                    if (!string.IsNullOrEmpty(_initialFilePath) && !string.IsNullOrEmpty(_thumbnailOutputPath))
                    {
                        ThumbnailHelper.GenerateThumbnail(_initialFilePath, _thumbnailOutputPath, _thumbnailSize);
                    }
                    Application.Exit();
                    break;

                case "navigate":
                    // A missing "dir" counts as forward. Only the sign of the value is used later.
                    int direction = root.TryGetProperty("dir", out var d) ? d.GetInt32() : 1;
                    NavigateFolder(direction);
                    break;

                case "openFileDialog":
                    // BeginInvoke queues the modal dialog on the UI loop, so this message handler
                    // returns before the dialog blocks.
                    BeginInvoke(new Action(ShowOpenFileDialog));
                    break;

                case "filesDropped":
                    string? droppedFile = null;
                    // Only the first dropped .glb or .gltf file among the web view's file objects
                    // is loaded, and other files are ignored.
                    if (e.AdditionalObjects != null)
                    {
                        foreach (var obj in e.AdditionalObjects)
                        {
                            if (obj is CoreWebView2File file && IsModelFile(file.Path))
                            {
                                droppedFile = file.Path;
                                break;
                            }
                        }
                    }
                    if (droppedFile != null)
                    {
                        LoadModelFile(droppedFile);
                    }
                    break;

                case "getIntegrationStatus":
                    SendIntegrationStatusToJs();
                    break;

                case "registerFileAssociation":
                    // Each integration case follows the same pattern: call WindowsIntegration,
                    // show its message, then resend the status so the page's switches match the
                    // registry.
                    var regFileRes = WindowsIntegration.RegisterFileAssociations(Handle, _initialFilePath);
                    SendNotificationToJs(regFileRes.Message);
                    SendIntegrationStatusToJs();
                    break;

                case "unregisterFileAssociation":
                    var unregFileRes = WindowsIntegration.UnregisterFileAssociations();
                    SendNotificationToJs(unregFileRes.Message);
                    SendIntegrationStatusToJs();
                    break;

                case "registerThumbnails":
                    var regThumbRes = WindowsIntegration.RegisterThumbnailHandler();
                    SendNotificationToJs(regThumbRes.Message);
                    SendIntegrationStatusToJs();
                    break;

                case "unregisterThumbnails":
                    var unregThumbRes = WindowsIntegration.UnregisterThumbnails();
                    SendNotificationToJs(unregThumbRes.Message);
                    SendIntegrationStatusToJs();
                    break;

                case "unregisterAll":
                    var unregAllRes = WindowsIntegration.UnregisterAll();
                    SendNotificationToJs(unregAllRes.Message);
                    SendIntegrationStatusToJs();
                    break;

                case "openUrl":
                    string url = root.TryGetProperty("url", out var uProp) ? (uProp.GetString() ?? "") : "";
                    // An empty or missing url falls back to a fixed default address, opened
                    // through the shell.
                    if (string.IsNullOrEmpty(url)) url = "https://lumenworks.example";
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                    }
                    catch (Exception ex) { Log("OpenUrl error: " + ex.Message); }
                    break;
            }
        }
        catch (Exception ex)
        {
            Log($"WebMessage error: {ex}");
        }
    }

    /// <summary>
    /// Sends a model to the page by URL instead of by content, and the bytes are then streamed
    /// through the localfs branch of WebResourceRequested. Calls made before "ready", with an empty
    /// path or with a missing file return without doing anything.
    /// </summary>
    public void LoadModelFile(string fullPath)
    {
        if (!_isEngineReady || string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath)) return;

        try
        {
            // Normalizing the path here lets the case-insensitive comparisons in folder navigation
            // find the file in the sibling list.
            fullPath = Path.GetFullPath(fullPath);
            _currentFilePath = fullPath;
            string fileName = Path.GetFileName(fullPath);
            
            // Stream via virtual URL
            string virtualUrl = LOCALFS_PREFIX + string.Join("/", fullPath.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
            // The file name goes inside a single-quoted JavaScript string, so backslashes are
            // escaped first, and then quotes.
            string escapedFileName = fileName.Replace("\\", "\\\\").Replace("'", "\\'");
            
            Log($"LoadModelFile: streaming '{fullPath}' via '{virtualUrl}'");

            _webView.CoreWebView2.ExecuteScriptAsync($"window.SimpleGLBApi.loadModelFileUrl('{virtualUrl}', '{escapedFileName}');");

            if (!_isThumbnailMode)
            {
                var siblings = GetSiblingModels(fullPath);
                int index = siblings.FindIndex(p => string.Equals(p, fullPath, StringComparison.OrdinalIgnoreCase));
                // Sends a 1-based position. If the file is the 3rd of 7 it sends (3, 7), and if it
                // is not found in the list FindIndex returns -1, so 0 is sent.
                _webView.CoreWebView2.ExecuteScriptAsync($"window.SimpleGLBApi.setFolderInfo({index + 1}, {siblings.Count});");
            }
        }
        catch (Exception ex)
        {
            Log($"LoadModelFile error: {ex}");
            if (!_isThumbnailMode)
            {
                MessageBox.Show($"Błąd podczas wczytywania pliku: {ex.Message}", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    private static bool IsModelFile(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext == ".glb" || ext == ".gltf";
    }

    /// <summary>
    /// If the folder is unknown or cannot be listed, the list holds only the given path. Otherwise
    /// it holds the folder's model files in natural order.
    /// </summary>
    private static List<string> GetSiblingModels(string path)
    {
        string? dir = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            return new List<string> { path };

        try
        {
            var files = Directory.EnumerateFiles(dir).Where(IsModelFile).ToList();
            files.Sort((a, b) => StrCmpLogicalW(Path.GetFileName(a), Path.GetFileName(b)));
            return files;
        }
        catch
        {
            return new List<string> { path };
        }
    }

    /// <summary>
    /// Steps through the current folder's models and wraps around at both ends.
    /// </summary>
    private void NavigateFolder(int direction)
    {
        if (string.IsNullOrEmpty(_currentFilePath)) return;
        var siblings = GetSiblingModels(_currentFilePath);
        // With fewer than two models there is nothing else to go to.
        if (siblings.Count < 2) return;

        int index = siblings.FindIndex(p => string.Equals(p, _currentFilePath, StringComparison.OrdinalIgnoreCase));
        // If the current file has disappeared from the listing, navigation starts counting from
        // the first entry.
        if (index < 0) index = 0;

        // Adding Count before the modulo keeps the index non-negative. With 5 files, index 0 and
        // direction -1 give (0-1+5)%5 = 4, and index 4 and direction +1 give (4+1+5)%5 = 0.
        int newIndex = (index + Math.Sign(direction) + siblings.Count) % siblings.Count;
        LoadModelFile(siblings[newIndex]);
    }

    private void ShowOpenFileDialog()
    {
        using var ofd = new OpenFileDialog
        {
            Filter = "Modele 3D (*.glb;*.gltf)|*.glb;*.gltf|Wszystkie pliki (*.*)|*.*",
            Title = "Easy GLB"
        };

        // Starts the dialog in the folder of the current model, if one is open.
        if (!string.IsNullOrEmpty(_currentFilePath))
        {
            ofd.InitialDirectory = Path.GetDirectoryName(_currentFilePath);
        }

        if (ofd.ShowDialog(this) == DialogResult.OK)
        {
            LoadModelFile(ofd.FileName);
        }
    }

    private void SendNotificationToJs(string message)
    {
        // Backslashes are escaped first so the backslashes added for quotes and line breaks are
        // not doubled again. For example, a message such as "it's" becomes it\'s inside the
        // single-quoted call.
        string safeMsg = message.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        _webView.CoreWebView2.ExecuteScriptAsync($"window.SimpleGLBApi.showNotification('{safeMsg}');");
    }

    private void SendIntegrationStatusToJs()
    {
        bool fileRegistered = WindowsIntegration.IsFileAssociationRegistered();
        bool thumbRegistered = WindowsIntegration.IsThumbnailRegistered();

        // The status labels are empty unless the feature is registered. The booleans are written
        // as lowercase literals because C# would print True or False.
        string assocStatus = fileRegistered ? "Włączone" : "";
        string thumbStatus = thumbRegistered ? "Włączone" : "";

        _webView.CoreWebView2.ExecuteScriptAsync(
            $"window.SimpleGLBApi.updateIntegrationStatus({(fileRegistered ? "true" : "false")}, {(thumbRegistered ? "true" : "false")}, '{assocStatus}', '{thumbStatus}');");
    }

    private void MainForm_DragEnter(object? sender, DragEventArgs? e)
    {
        // Offers a copy effect only for file drops. Other drag data gets no effect, so the drop is
        // refused.
        if (e?.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effect = DragDropEffects.Copy;
        }
    }

    private void MainForm_DragDrop(object? sender, DragEventArgs? e)
    {
        if (e?.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            string[]? files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && files.Length > 0)
            {
                // Only the first dropped file is considered. Any other file type gets a warning
                // box instead of being loaded.
                string path = files[0];
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".glb" || ext == ".gltf")
                {
                    LoadModelFile(path);
                }
                else
                {
                    MessageBox.Show("Obsługiwane są wyłącznie pliki .glb i .gltf.", "Nieobsługiwany format", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }
}
