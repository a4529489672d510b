/*
 * Runs the registry integration three ways: the executable's command-line switches, MainForm's
 * settings messages and the startup repair. These tests write to the user's real registry under
 * HKCU.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using static SimpleGLB.Tests.TestSupport;
using static SimpleGLB.WindowsIntegration;

namespace SimpleGLB.Tests;

// Each test starts unregistered and leaves the registry as it was.
public class IntegrationTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the user's state is read before
    /// UnregisterAll wipes it. Dispose then restores only what was on.
    /// </summary>
    private readonly bool _fileAssociation = IsFileAssociationRegistered(), _thumbnails = IsThumbnailRegistered();

    public IntegrationTests() => UnregisterAll();

    public void Dispose()
    {
        UnregisterAll();
        if (_fileAssociation) RegisterFileAssociations(IntPtr.Zero);
        if (_thumbnails) RegisterThumbnailHandler();
    }

    [Fact]
    public void CommandLineModesRegisterAndUnregister()
    {
        // Each tuple is a switch and the expected association and thumbnail states afterwards. The
        // steps build on one another, and the third expects both to be off.
        foreach (var (mode, files, thumbnails) in new[] { ("--register-assoc", true, false), ("--register-thumb", true, true), ("--unregister-assoc", false, false) })
        {
            var (code, output) = RunExe(mode);
            Assert.Equal((0, files, thumbnails), (code, IsFileAssociationRegistered(), IsThumbnailRegistered()));
            // Registration messages must contain a period; after the final unregister the output
            // must mention Easy GLB.
            Assert.Contains(files || thumbnails ? "." : "Easy GLB", output);
        }
    }

    [Fact]
    public void SettingsPanelAnswersEachRequestWithNotificationAndNewStatus()
    {
        using var form = new MainForm();
        var page = Page(form);
        // Each status lists the association flag, the thumbnail flag, and the label shown for
        // each, which is empty when off. The steps run in order on the same form, so each one
        // starts from the state the previous one left.
        foreach (var (request, status) in new[]
        {
            ("getIntegrationStatus", "false, false, '', ''"),
            ("registerFileAssociation", "true, false, 'Włączone', ''"),
            ("registerThumbnails", "true, true, 'Włączone', 'Włączone'"),
            ("unregisterFileAssociation", "false, true, '', 'Włączone'"),
            ("unregisterThumbnails", "false, false, '', ''"),
            ("registerFileAssociation", "true, false, 'Włączone', ''"),
            ("unregisterAll", "false, false, '', ''")
        })
        {
            int before = page.ExecutedScripts.Count;
            page.Post(request);
            var scripts = page.ExecutedScripts.Skip(before).ToList();
            Assert.Equal($"window.SimpleGLBApi.updateIntegrationStatus({status});", scripts.Last());
            // A status query yields only the status script, while a change yields a notification
            // followed by the new status.
            Assert.Equal(request == "getIntegrationStatus" ? 1 : 2, scripts.Count);
            if (scripts.Count == 2) Assert.StartsWith("window.SimpleGLBApi.showNotification('", scripts[0]);
        }
    }

    [Fact]
    public void StartupRegistersAgainWhatWasLeftForAnotherExeAndAddsNothingElse()
    {
        EnsureRegisteredOnStartup();
        // With nothing registered, startup must add nothing.
        Assert.False(IsFileAssociationRegistered() || IsThumbnailRegistered());

        RegisterFileAssociations(IntPtr.Zero);
        RegisterThumbnailHandler();
        // Overwrites the command and CodeBase as if they had been left by an executable at another
        // path, so both checks fail.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\SimpleGLB.Model\shell\open\command"))
            key.SetValue("", "\"C:\\Old\\SimpleGLB.exe\" \"%1\"");
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\CLSID\" + ThumbnailProvider.ClassId + @"\InprocServer32"))
            key.SetValue("CodeBase", "file:///C:/Old/SimpleGLB.exe");
        Assert.False(IsFileAssociationRegistered() || IsThumbnailRegistered());

        EnsureRegisteredOnStartup();
        Assert.True(IsFileAssociationRegistered() && IsThumbnailRegistered());
    }
}
