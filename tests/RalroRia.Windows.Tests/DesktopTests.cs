/*
 * Exercises the Windows desktop layer against real WinForms controls, the current user's registry,
 * a trace file and the real input queue. These tests share a HostEngine whose identity file sits
 * in a per-test temp folder and whose input goes to a RecordingSink. AppText's selection is
 * process-wide, so tests that depend on language select "en" first, and Dispose always restores
 * "system". WindowsInputReleasesHeldButtonsThroughTheQueue sends real mouse input to the desktop.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using RalroRia.Core;

namespace RalroRia.Windows.Tests;

public sealed class DesktopTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "ralroria-desktop-" + Guid.NewGuid().ToString("N"));
    private readonly HostEngine host;

    public DesktopTests()
    {
        Directory.CreateDirectory(directory);
        host = new HostEngine(new ProtectedIdentityStore(Path.Combine(directory, "identity.dpapi")), new RecordingSink());
    }

    public void Dispose()
    {
        // The selected language outlives the form, so it is reset here so that no later test
        // starts in Russian.
        AppText.Select("system");
        host.Dispose();
        Directory.Delete(directory, true);
    }

    /// <summary>
    /// Searches nested controls by Name; Single throws if none or more than one control matches.
    /// </summary>
    private static T Find<T>(Control form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    [Fact]
    public void ChoosingALanguageSwitchesEveryText()
    {
        AppText.Select("en");
        using var form = new MainForm([], host, true, new TestTextScale());
        var language = Find<ComboBox>(form, "languageChoice");
        var create = Find<Button>(form, "createPairing");
        Assert.Equal("New QR code", create.Text);
        // Index 0 is the system-language item, and index 2 selects Russian. Changing it relabels
        // the buttons and the combo items at once, yet the selection stays at 2.
        language.SelectedIndex = 2;
        Assert.Equal("ru", AppText.Selection);
        Assert.Equal("Новый QR-код", create.Text);
        Assert.Equal("Отозвать устройство", Find<Button>(form, "revokeDevice").Text);
        Assert.Equal("Язык системы", language.Items[0].ToString());
        Assert.Equal(2, language.SelectedIndex);
    }

    [Fact]
    public void LargeTextStacksTheLayoutAndNormalTextRestoresIt()
    {
        // Factor 2.0 doubles the 10-point base font to 20 points and stacks the layout into one
        // column. Raise fires Changed, and the form re-reads Factor 1.0, restoring two columns and
        // 10 points.
        var scale = new TestTextScale { Factor = 2.0 };
        using var form = new MainForm([], host, true, scale);
        var layout = (TableLayoutPanel)form.Controls[0];
        Assert.Equal(1, layout.ColumnCount);
        Assert.Equal(20f, form.Font.SizeInPoints);
        scale.Factor = 1.0;
        scale.Raise();
        Assert.Equal(2, layout.ColumnCount);
        Assert.Equal(10f, form.Font.SizeInPoints);
    }

    [Fact]
    public void PauseButtonPausesAndResumesAndTheTrayOpensAndQuits()
    {
        AppText.Select("en");
        // This form is not disposed by a using block: Close only hides it, and the tray's second
        // item is what disposes it.
        var form = new MainForm([], host, true, new TestTextScale());
        form.Show();
        var pause = Find<Button>(form, "pauseControl");
        var status = Find<Label>(form, "connectionStatus");
        Assert.Equal("Ready; scan the QR code with your phone", status.Text);
        // The first click sets the User pause reason and relabels the button and status; the
        // second click clears it.
        pause.PerformClick();
        Assert.Equal(PauseReason.User, host.PauseReasons);
        Assert.Equal("Paused; phones cannot control this PC", status.Text);
        Assert.Equal("Resume", pause.Text);
        pause.PerformClick();
        Assert.False(host.Paused);
        Assert.Equal("Pause", pause.Text);
        form.Close();
        Assert.False(form.Visible);
        // The tray icon is reached through reflection, so renaming the private field "tray" breaks
        // this test. Item 0 shows the form again and item 1 quits.
        var tray = (NotifyIcon)typeof(MainForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        tray.ContextMenuStrip.Items[0].PerformClick();
        Assert.True(form.Visible);
        tray.ContextMenuStrip.Items[1].PerformClick();
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void LockAndSleepPauseUntilUnlockAndResume()
    {
        // Lock and suspend are separate flags that combine; each event clears only its own flag,
        // and the host stays paused until both are gone.
        DesktopSessionEvents.SessionChanged(host, SessionSwitchReason.SessionLock);
        DesktopSessionEvents.PowerChanged(host, PowerModes.Suspend);
        Assert.Equal(PauseReason.Locked | PauseReason.Sleeping, host.PauseReasons);
        DesktopSessionEvents.SessionChanged(host, SessionSwitchReason.SessionUnlock);
        Assert.Equal(PauseReason.Sleeping, host.PauseReasons);
        DesktopSessionEvents.PowerChanged(host, PowerModes.Resume);
        Assert.False(host.Paused);
    }

    [Fact]
    public void AutostartWritesReadsAndRefusesAForeignValue()
    {
        var executable = Path.Combine(directory, "RalroRia.exe");
        File.WriteAllText(executable, "");
        // A fresh key under HKCU\Software\RalroRiaTests is used, and the finally block deletes the
        // whole test tree even when an assertion fails.
        var keyPath = @"Software\RalroRiaTests\" + Guid.NewGuid().ToString("N");
        try
        {
            var autostart = new UserAutostart(Registry.CurrentUser, keyPath, executable);
            Assert.True(autostart.Supported);
            Assert.False(autostart.Enabled);
            autostart.Set(true);
            Assert.True(autostart.Enabled);
            // The Run-style value is named "RalroRia" and holds the executable path in double
            // quotes.
            using (var key = Registry.CurrentUser.OpenSubKey(keyPath)!) Assert.Equal("\"" + executable + "\"", key.GetValue("RalroRia"));
            autostart.Set(false);
            Assert.False(autostart.Enabled);
            // A value pointing at another executable is not treated as enabled. Set(false) and
            // another executable's Set(true) both throw instead of changing it, as the later read
            // confirms.
            using (var key = Registry.CurrentUser.CreateSubKey(keyPath)!) key.SetValue("RalroRia", @"""C:\Other\RalroRia.exe""");
            Assert.False(autostart.Enabled);
            Assert.Throws<InvalidOperationException>(() => autostart.Set(false));
            Assert.Throws<InvalidOperationException>(() => new UserAutostart(Registry.CurrentUser, keyPath, Path.Combine(directory, "Other.exe")).Set(true));
            using (var key = Registry.CurrentUser.OpenSubKey(keyPath)!) Assert.Equal(@"""C:\Other\RalroRia.exe""", key.GetValue("RalroRia"));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\RalroRiaTests", false); }
    }

    [Fact]
    public void StartupTraceWritesItsMarksOnlyWhenAsked()
    {
        var trace = Path.Combine(directory, "trace.txt");
        // Passing "--startup-trace" and a path turns tracing on, and the empty Configure turns it
        // off again, so "unseen" is never written.
        StartupTrace.Configure(["--startup-trace", trace]);
        StartupTrace.Mark("form-shown");
        StartupTrace.Mark("server-listening", 4242);
        StartupTrace.Transport("refused: proof");
        StartupTrace.Configure([]);
        StartupTrace.Mark("unseen");
        // Each line is split once at the first space, into a numeric stamp and the rest. A Mark
        // value is appended after a space, and Transport lines start with "transport".
        var lines = File.ReadAllLines(trace).Select(line => line.Split([' '], 2)).ToArray();
        Assert.All(lines, line => Assert.True(long.TryParse(line[0], out _)));
        Assert.Equal(new[] { "form-shown", "server-listening 4242", "transport refused: proof" }, lines.Select(line => line[1]));
    }

    /// <summary>
    /// Virtual key 1 is the left mouse button; the high bit 0x8000 of GetAsyncKeyState is set while
    /// it is held.
    /// </summary>
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    private static bool LeftHeld() => (GetAsyncKeyState(1) & 0x8000) != 0;

    [Fact]
    public void WindowsInputReleasesHeldButtonsThroughTheQueue()
    {
        var input = new WindowsInput();
        Assert.True(input.CanControl);
        // This presses the real left button on the inner input, bypassing the queue.
        input.Button("left", true);
        Assert.True(LeftHeld());
        // An unknown key name throws KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => input.Key("f13"));
        using (var queued = new QueuedInputSink(input))
        {
            queued.Button("thumb", true);
            queued.Text("a\r\n");
            // The release requested through the queue frees the button pressed directly on the
            // inner input; the check after the queue is disposed shows that.
            queued.ReleaseAll();
        }
        Assert.False(LeftHeld());
        var failing = new RecordingSink { FailRelease = true };
        using var queue = new QueuedInputSink(failing);
        queue.Move(1, 2);
        // The queued move reaches the sink first. The failing release then comes back out of
        // ReleaseAll as InvalidOperationException and records nothing.
        Assert.Throws<InvalidOperationException>(() => queue.ReleaseAll());
        Assert.Equal(new[] { "move 1 2" }, failing.Calls);
    }

    private sealed class TestTextScale : ITextScaleSource
    {
        public double Factor { get; set; } = 1.0;
        public event Action? Changed;
        /// <summary>
        /// Raise lets a test tell the form that Factor changed.
        /// </summary>
        public void Raise() => Changed?.Invoke();
    }
}
