/*
 * Shows the desktop window and tray icon for a HostEngine. The form builds its own engine or
 * receives one, starts it, creates a DNS advertisement and a BluetoothHost, and shows pairing QR
 * codes, paired devices and status. RefreshState is the single redraw path, driven by a one-second
 * timer, engine Changed events queued with BeginInvoke, and user actions. ApplyTranslations and
 * ReflowLayout rebuild text and layout when the language or text scale changes, and flags stop
 * their own change events from feeding back. A user close only hides the window; Quit or any other
 * close pauses the engine, refuses to exit if input release failed, then tears everything down.
 */
using RalroRia.Core;
using Microsoft.Win32;
using QRCoder;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace RalroRia.Windows;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Either injected or created here; OnFormClosing disposes it in both cases.
    /// </summary>
    private readonly HostEngine host;
    /// <summary>
    /// Set only when the form builds its own engine, so the form owns it and disposes it after the
    /// engine.
    /// </summary>
    private readonly QueuedInputSink? nativeInput;
    /// <summary>
    /// Null in presentation mode or when its constructor threw.
    /// </summary>
    private readonly DnsAdvertisement? advertisement;
    /// <summary>
    /// Null in presentation mode; RefreshState then passes a fallback message to AppText.Bluetooth.
    /// </summary>
    private readonly BluetoothHost? bluetooth;
    /// <summary>
    /// Presentation mode shows the UI for a supplied engine without starting it, advertising,
    /// showing the tray icon, saving preferences or changing autostart.
    /// </summary>
    private readonly bool presentationOnly;
    private readonly TextScaleBinding textScale;
    /// <summary>
    /// Replaced, not changed, when the text scale changes; the old font is disposed only after the
    /// form has switched to the new one.
    /// </summary>
    private Font bodyFont = new("Segoe UI", 10f);
    private Font headingFont = new("Segoe UI", 25, FontStyle.Bold);
    private readonly Label network;
    /// <summary>
    /// Holds a text key rather than display text, so each refresh translates it into the current
    /// language.
    /// </summary>
    private readonly string discovery;
    private readonly NotifyIcon tray;
    private readonly Label status = new() { AutoSize = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, MaximumSize = new(600, 0) };
    private readonly Label expiry;
    private readonly PictureBox qr = new() { Width = 288, Height = 288, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
    private readonly ListBox devices = new() { Dock = DockStyle.Fill, DisplayMember = nameof(DeviceChoice.Name), IntegralHeight = false };
    private readonly Button pause = new() { AutoSize = true }, create = new() { AutoSize = true }, revoke = new() { AutoSize = true };
    private readonly Label languageLabel = new() { AutoSize = true, Margin = new(0, 8, 8, 0) };
    private readonly ComboBox language = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly CheckBox startup = new() { AutoSize = true, MaximumSize = new(250, 0) };
    private readonly ToolTip hints = new();
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    private TableLayoutPanel layout = null!;
    private FlowLayoutPanel languageRow = null!;
    private Label title = null!;
    /// <summary>
    /// quitting makes OnFormClosing exit instead of hiding; updatingSettings mutes the settings
    /// handlers while ApplyTranslations sets values; reflowing blocks reentry from SizeChanged;
    /// stacked records whether the one-column layout is active.
    /// </summary>
    private bool quitting, updatingSettings, reflowing, stacked;
    /// <summary>
    /// Set only by --acceptance-dir; enables the screenshot, the pairing URL file and the command
    /// file.
    /// </summary>
    private readonly string? evidenceDirectory;

    /// <summary>
    /// True when the user asked for the pause, as opposed to a lock or sleep; this picks the pause
    /// button's label and action.
    /// </summary>
    private bool userPaused => (host.PauseReasons & PauseReason.User) != 0;
    private bool desktopBlocked => (host.PauseReasons & (PauseReason.Locked | PauseReason.Sleeping)) != 0;

    public MainForm(string[] args)
        : this(args, null, false, null)
    {
    }

    internal MainForm(string[] args, HostEngine? engine, bool presentationOnly, ITextScaleSource? textScaleSource = null)
    {
        // Presentation mode never creates an engine, so one must be supplied.
        if (presentationOnly && engine == null) throw new ArgumentNullException(nameof(engine));
        this.presentationOnly = presentationOnly;
        StartupTrace.Mark("form-created");
        Text = "RalroRia";
        Width = 690; Height = 820; MinimumSize = new(660, 640);
        AutoScroll = true;
        AutoScrollMinSize = new(620, 0);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(15, 19, 25);
        ForeColor = Color.FromArgb(237, 241, 245);
        Font = bodyFont;
        StartPosition = FormStartPosition.CenterScreen;
        using var iconStream = typeof(Program).Assembly.GetManifestResourceStream("RalroRia.Icon")!;
        Icon = new Icon(iconStream);
        StartupTrace.Mark("icon-loaded");

        if (engine == null)
        {
            nativeInput = new QueuedInputSink(new WindowsInput());
            // If the engine constructor throws, the sink is disposed before rethrowing, because
            // nothing else holds it yet.
            try { host = new HostEngine(new ProtectedIdentityStore(), nativeInput); }
            catch { nativeInput.Dispose(); throw; }
        }
        else
        {
            host = engine;
        }
        host.TransportDiagnostic += StartupTrace.Transport;
        StartupTrace.Mark("identity-loaded");
        if (!presentationOnly) host.Start();
        StartupTrace.Mark("server-listening", host.Port);
        // Stays the unavailable key unless advertisement construction succeeds; any exception it
        // throws is ignored so the window still opens.
        discovery = "discoveryUnavailable";
        if (!presentationOnly)
        {
            try
            {
                advertisement = new DnsAdvertisement(host.HostId, host.Name, (ushort)host.Port);
                discovery = "discoveryReady";
            }
            catch (Exception) { }
        }
        StartupTrace.Mark("discovery-created");
        if (!presentationOnly) bluetooth = new BluetoothHost(host);
        network = new Label { AutoSize = true, MaximumSize = new(600, 0), ForeColor = Color.FromArgb(154, 166, 183) };
        expiry = new Label { AutoSize = true, MaximumSize = new(600, 0) };

        title = new Label { Text = "RalroRia", AutoSize = true, Font = headingFont, ForeColor = Color.FromArgb(100, 226, 193) };
        // Default grid of two columns and seven auto-sized rows; ReflowLayout rebuilds this same
        // arrangement when it leaves stacked mode, so a change here must also be made there.
        layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new(24), ColumnCount = 2, RowCount = 7 };
        layout.ColumnStyles.Add(new(SizeType.Percent, 56));
        layout.ColumnStyles.Add(new(SizeType.Percent, 44));
        for (int i = 0; i < 7; i++) layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(title, 0, 0);
        layout.Controls.Add(pause, 1, 0);
        layout.Controls.Add(status, 0, 1);
        layout.SetColumnSpan(status, 2);
        layout.Controls.Add(qr, 0, 2);
        layout.Controls.Add(devices, 1, 2);
        layout.Controls.Add(expiry, 0, 3);
        layout.SetColumnSpan(expiry, 2);
        create.Click += (_, _) => NewInvitation();
        layout.Controls.Add(create, 0, 4);
        revoke.Click += (_, _) =>
        {
            // Does nothing without a selection; the refresh re-reads host.Devices at once instead
            // of waiting for the timer.
            if (devices.SelectedItem is DeviceChoice d) { host.Revoke(d.Id); RefreshState(); }
        };
        layout.Controls.Add(revoke, 1, 4);
        layout.Controls.Add(network, 0, 5);
        layout.SetColumnSpan(network, 2);
        Controls.Add(layout);
        languageRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
        languageRow.Controls.Add(languageLabel);
        languageRow.Controls.Add(language);
        layout.Controls.Add(languageRow, 0, 6);
        // The row's minimum height follows the combo box's font, so a larger font doesn't clip it.
        language.FontChanged += (_, _) => UpdateLanguageSize();
        language.HandleCreated += (_, _) => UpdateLanguageSize();
        UpdateLanguageSize();
        layout.Controls.Add(startup, 1, 6);
        // After an input fault this always requests SetPaused(false); otherwise it inverts the
        // user pause. For example, not faulted and user-paused gives SetPaused(false), and not
        // faulted and running gives SetPaused(true).
        pause.Click += (_, _) => { host.SetPaused(!host.InputFaulted && !userPaused); RefreshState(); };
        // Menu order matters: ApplyTranslations sets the texts by index, 0 for open and 1 for
        // quit.
        tray = new NotifyIcon { Icon = Icon!, Text = "RalroRia", Visible = !presentationOnly, ContextMenuStrip = new ContextMenuStrip() };
        tray.ContextMenuStrip.Items.Add("", null, (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
        tray.ContextMenuStrip.Items.Add("", null, (_, _) => Quit());
        tray.DoubleClick += (_, _) => { Show(); Activate(); };
        language.SelectedIndexChanged += (_, _) =>
        {
            // Ignored while ApplyTranslations fills the list, because that selection would
            // otherwise save and reapply the language.
            if (updatingSettings || language.SelectedItem is not LanguageChoice choice) return;
            try
            {
                // Saves before selecting, so a save failure (IO or access) shows an error and
                // skips the selection; translations are reapplied either way.
                if (!presentationOnly) AppText.Store.Save(new DesktopPreferences(choice.Id));
                AppText.Select(choice.Id);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(AppText.Get("settingsSaveFailed"), "RalroRia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            ApplyTranslations();
            RefreshState();
        };
        startup.CheckedChanged += (_, _) =>
        {
            if (updatingSettings || presentationOnly) return;
            // Any failure shows a message; ApplyTranslations then reads the real autostart state
            // back into the checkbox.
            try { Autostart.Set(startup.Checked); }
            catch { MessageBox.Show(AppText.Get("autostartFailed"), "RalroRia", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            ApplyTranslations();
        };
        ApplyTranslations();
        status.Name = "connectionStatus";
        network.Name = "networkStatus";
        expiry.Name = "pairingInstructions";
        create.Name = "createPairing";
        revoke.Name = "revokeDevice";
        pause.Name = "pauseControl";
        language.Name = "languageChoice";
        startup.Name = "startAtLogin";
        qr.Name = "privateQR";
        reflowing = false;
        stacked = false;
        layout.SizeChanged += (_, _) => ReflowLayout();
        // Receives a scale factor. Example for factor 1.5: body 10 × 1.5 = 15pt and heading 25 ×
        // (1 + 0.35 × 0.5) = 29.375pt, so the heading grows at 35% of the body's rate.
        textScale = new(this, textScaleSource ?? SystemTextScaleSource.Create(), factor =>
        {
            var body = new Font("Segoe UI", (float)(10.0 * factor));
            var heading = new Font("Segoe UI", (float)(25.0 * (1.0 + 0.35 * (factor - 1.0))), FontStyle.Bold);
            // A new font is created on each call; if it equals the current one it is discarded,
            // otherwise it replaces that font and the previous font is disposed after the swap.
            if (!Font.Equals(body)) { var previousBody = bodyFont; bodyFont = body; Font = bodyFont; previousBody.Dispose(); }
            else body.Dispose();
            if (!title.Font.Equals(heading)) { var previousHeading = headingFont; headingFont = heading; title.Font = headingFont; previousHeading.Dispose(); }
            else heading.Dispose();
            tray.ContextMenuStrip.Font = bodyFont;
            language.Width = PreferredLanguageWidth();
            ReflowLayout();
        });
        // OnHostChanged queues the refresh on the form's thread rather than touching controls
        // directly.
        host.Changed += OnHostChanged;
        timer.Tick += (_, _) => RefreshState();
        timer.Start();
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerMode;
        var directoryIndex = Array.IndexOf(args, "--acceptance-dir");
        // The directory must follow the flag; a trailing flag with no value is ignored.
        if (directoryIndex >= 0 && args.Length > directoryIndex + 1) evidenceDirectory = Path.GetFullPath(args[directoryIndex + 1]);
        Shown += (_, _) =>
        {
            StartupTrace.Mark("form-shown");
            RefreshState();
            if (evidenceDirectory != null)
            {
                Directory.CreateDirectory(evidenceDirectory);
                NewInvitation();
                // The QR image is removed while the window is drawn, so the saved screenshot
                // contains no pairing code, and it is then restored.
                var liveQr = qr.Image;
                qr.Image = null;
                using var bitmap = new Bitmap(Width, Height);
                DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
                qr.Image = liveQr;
                bitmap.Save(Path.Combine(evidenceDirectory, "window-redacted.png"));
                new AcceptanceProbe(evidenceDirectory).Show();
            }
        };
    }

    /// <summary>
    /// Rebuilds all localized text and the language list; the flag hides the setters below from the
    /// handlers that react to user changes.
    /// </summary>
    private void ApplyTranslations()
    {
        updatingSettings = true;
        try
        {
            create.Text = AppText.Get("newQR");
            revoke.Text = AppText.Get("revokeDevice");
            qr.AccessibleName = AppText.Get("privateQR");
            revoke.AccessibleName = AppText.Get("revokeDeviceHint");
            hints.SetToolTip(revoke, AppText.Get("revokeDeviceHint"));
            tray.ContextMenuStrip.Items[0].Text = AppText.Get("open");
            tray.ContextMenuStrip.Items[1].Text = AppText.Get("quit");
            languageLabel.Text = AppText.Get("language");
            startup.Text = AppText.Get("autostart");
            startup.AccessibleName = AppText.Get("autostartHint");
            language.AccessibleDescription = AppText.Get("systemLanguageHint");
            language.Items.Clear();
            foreach (var choice in new[]
            {
                new LanguageChoice("system", AppText.Get("systemLanguage")),
                new LanguageChoice("en", "English"), new LanguageChoice("ru", "Русский"),
                new LanguageChoice("zh", "简体中文"), new LanguageChoice("es", "Español"), new LanguageChoice("hi", "हिन्दी")
            })
                language.Items.Add(choice);
            // AppText.Selection must be one of these six ids, or First throws.
            language.SelectedItem = language.Items.Cast<LanguageChoice>().First(c => c.Id == AppText.Selection);
            language.Width = PreferredLanguageWidth();
            language.Enabled = true;
            // In presentation mode the checkbox stays enabled but unchecked, and its handler never
            // writes autostart.
            startup.Enabled = presentationOnly || Autostart.Supported;
            // If reading the autostart state throws, the checkbox is disabled and its tooltip
            // switches to the autostartInstalled text.
            try { startup.Checked = !presentationOnly && Autostart.Enabled; }
            catch { startup.Enabled = false; }
            hints.SetToolTip(startup, AppText.Get(startup.Enabled ? "autostartHint" : "autostartInstalled"));
        }
        finally { updatingSettings = false; }
    }

    private int PreferredLanguageWidth()
    {
        // Width of the widest item text in the current font, or 0 when the list is empty.
        int text = language.Items.Cast<LanguageChoice>().Select(choice => TextRenderer.MeasureText(choice.ToString(), language.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width).DefaultIfEmpty(0).Max();
        // Adds the scroll bar width plus 8 for the drop-down arrow. Example: widest text 120 and
        // bar 17 give 145, which is raised to the 160 minimum.
        return Math.Max(160, text + SystemInformation.VerticalScrollBarWidth + 8);
    }

    private void UpdateLanguageSize()
    {
        language.Width = PreferredLanguageWidth();
        languageRow.MinimumSize = new(0, language.PreferredHeight + language.Margin.Vertical);
    }

    /// <summary>
    /// Switches between the two-column grid and a one-column stack, and caps the widths of labels
    /// and buttons so their text wraps inside the window.
    /// </summary>
    private void ReflowLayout()
    {
        // Moving controls and ResumeLayout can raise SizeChanged, which calls back into this
        // method.
        if (reflowing) return;
        reflowing = true;
        layout.SuspendLayout();
        try
        {
            // A body font of 17pt or more, which means a scale factor of 1.7 or higher, triggers
            // stacking.
            bool shouldStack = Font.SizeInPoints >= 17;
            if (shouldStack != stacked)
            {
                stacked = shouldStack;
                // Controls are moved only when the mode flips, not on every resize.
                layout.Controls.Clear(); layout.ColumnStyles.Clear(); layout.RowStyles.Clear();
                layout.ColumnCount = stacked ? 1 : 2; layout.RowCount = stacked ? 11 : 7;
                if (stacked)
                {
                    layout.ColumnStyles.Add(new(SizeType.Percent, 100));
                    // Eleven controls, each in its own row, in the same reading order as the grid.
                    var controls = new Control[] { title, pause, status, qr, devices, expiry, create, revoke, network, languageRow, startup };
                    for (int i = 0; i < controls.Length; i++) { layout.RowStyles.Add(new(SizeType.AutoSize)); layout.SetColumnSpan(controls[i], 1); layout.Controls.Add(controls[i], 0, i); }
                    devices.MinimumSize = new Size(0, 100);
                }
                else
                {
                    layout.ColumnStyles.Add(new(SizeType.Percent, 56)); layout.ColumnStyles.Add(new(SizeType.Percent, 44));
                    for (int i = 0; i < 7; i++) layout.RowStyles.Add(new(SizeType.AutoSize));
                    layout.Controls.Add(title, 0, 0); layout.Controls.Add(pause, 1, 0); layout.Controls.Add(status, 0, 1); layout.SetColumnSpan(status, 2);
                    layout.Controls.Add(qr, 0, 2); layout.Controls.Add(devices, 1, 2); layout.Controls.Add(expiry, 0, 3); layout.SetColumnSpan(expiry, 2);
                    layout.Controls.Add(create, 0, 4); layout.Controls.Add(revoke, 1, 4); layout.Controls.Add(network, 0, 5); layout.SetColumnSpan(network, 2);
                    layout.Controls.Add(languageRow, 0, 6); layout.Controls.Add(startup, 1, 6);
                    devices.MinimumSize = Size.Empty;
                }
            }
            // Wrap width for the text labels, never under 500. Example: client width 620 with 24
            // padding per side gives 620 − 48 − 8 = 564.
            int measure = Math.Max(500, layout.ClientSize.Width - layout.Padding.Horizontal - 8);
            network.MaximumSize = expiry.MaximumSize = status.MaximumSize = new(measure, 0);
            var widths = layout.GetColumnWidths();
            if (stacked) create.MaximumSize = pause.MaximumSize = revoke.MaximumSize = startup.MaximumSize = new(measure, 0);
            else if (widths.Length == 2 && widths[1] > 0)
            {
                // Each button is capped at its column width minus 6, but never below 160.
                create.MaximumSize = new(Math.Max(160, widths[0] - 6), 0);
                pause.MaximumSize = revoke.MaximumSize = startup.MaximumSize = new(Math.Max(160, widths[1] - 6), 0);
            }
        }
        finally { layout.ResumeLayout(true); reflowing = false; }
    }

    private void NewInvitation()
    {
        // No invitation is made while paused; the expiry label then asks the user to resume.
        if (host.Paused) return;
        var invitation = host.NewInvitation();
        // The QR code encodes the invitation URL at medium error correction and draws 7 pixels per
        // module.
        using var data = QRCodeGenerator.GenerateQrCode(invitation.Url, QRCodeGenerator.ECCLevel.M);
        using var code = new QRCode(data);
        // The old image is disposed only after the PictureBox holds the new one.
        var old = qr.Image;
        qr.Image = code.GetGraphic(7, Color.FromArgb(10, 25, 28), Color.White, drawQuietZones: true);
        old?.Dispose();
        // In acceptance mode the raw URL is written to a file, which RefreshState deletes once no
        // invitation remains.
        if (evidenceDirectory != null) File.WriteAllText(Path.Combine(evidenceDirectory, "pairing.private"), invitation.Url);
        RefreshState();
    }

    private void OnHostChanged()
    {
        // Skips refreshes once the form is disposed or before its handle exists; BeginInvoke can
        // still throw if the handle goes away between the check and the call.
        if (!IsDisposed && IsHandleCreated)
        {
            try { BeginInvoke(RefreshState); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Sets the status text, the QR state and the device list. It runs every second, so it must
    /// stay cheap and give the same result when nothing has changed.
    /// </summary>
    private void RefreshState()
    {
        network.Text = host.Name + " · " + AppText.Get(discovery) + " · " + AppText.Bluetooth(bluetooth?.Status ?? "Bluetooth unavailable; Wi-Fi is ready");
        if (evidenceDirectory != null)
        {
            var commandFile = Path.Combine(evidenceDirectory, "host-command.json");
            // The file is deleted right after it is read and before parsing, so a malformed
            // command is dropped rather than retried on each tick.
            if (File.Exists(commandFile))
            {
                try
                {
                    var text = File.ReadAllText(commandFile);
                    File.Delete(commandFile);
                    using var command = JsonDocument.Parse(text);
                    switch (command.RootElement.GetProperty("operation").GetString())
                    {
                    case "newInvitation":
                        NewInvitation();
                        break;
                    case "revokeFixture":
                        var deviceId = command.RootElement.GetProperty("deviceID").GetString();
                        // Revokes only a device that has both the given id and the fixed
                        // verification name.
                        var device = host.Devices.FirstOrDefault(d => d.Id == deviceId && d.Name == "RalroRia Windows verification");
                        if (device.Id != null) host.Revoke(device.Id);
                        break;
                    case "quit":
                        quitting = true;
                        Close();
                        // Returns at once because the form is closing.
                        return;
                    }
                }
                catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException or InvalidOperationException) { }
            }
        }
        // Status priority: input fault, then pause (a lock or sleep is shown separately), then the
        // connected count, then ready.
        status.Text = host.InputFaulted ? AppText.Get("inputReleaseFailed") : host.Paused ? AppText.Get(desktopBlocked ? "desktopBlocked" : "paused") : host.ConnectedCount > 0 ? AppText.Get("connected", host.ConnectedCount) : AppText.Get("ready");
        pause.Text = AppText.Get(userPaused || host.InputFaulted ? "resume" : "pause");
        pause.AccessibleName = AppText.Get(userPaused || host.InputFaulted ? "resumeHint" : "pauseHint");
        hints.SetToolTip(pause, pause.AccessibleName);
        var invitation = host.Invitation;
        if (invitation != null)
        {
            // The remaining time is truncated and never goes below 0. Example: 90.7 s left shows
            // 90, and an expired invitation shows 0.
            int seconds = Math.Max(0, (int)(invitation.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds);
            expiry.Text = AppText.Get("qrExpires", seconds);
        }
        else
        {
            expiry.Text = AppText.Get(host.Paused ? "resumePair" : "createAnother");
            // With no invitation left, the stale QR image is disposed and cleared.
            qr.Image?.Dispose(); qr.Image = null;
            if (evidenceDirectory != null) File.Delete(Path.Combine(evidenceDirectory, "pairing.private"));
        }
        string? selected = (devices.SelectedItem as DeviceChoice)?.Id;
        var desired = host.Devices.Select(d => new DeviceChoice(d.Id, d.Name)).ToArray();
        // Records compare by value, so the list is rebuilt only when an id, a name or the order
        // changes, and the selection is otherwise left alone.
        if (!devices.Items.Cast<DeviceChoice>().SequenceEqual(desired))
        {
            devices.Items.Clear(); devices.Items.AddRange(desired);
            // Reselects by id; a revoked device leaves nothing selected.
            if (selected != null) devices.SelectedItem = desired.FirstOrDefault(d => d.Id == selected);
        }
    }

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs args) => DesktopSessionEvents.SessionChanged(host, args.Reason);
    private void OnPowerMode(object? sender, PowerModeChangedEventArgs args) => DesktopSessionEvents.PowerChanged(host, args.Mode);

    /// <summary>
    /// A close by the user only hides the window to the tray; Quit and every other close reason
    /// continue to shutdown.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!quitting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true; Hide(); return;
        }
        // The engine is paused before teardown; if input release then reports a fault, the close
        // is cancelled, quitting is reset and the window is shown with an error.
        host.SetPaused(true);
        if (host.InputFaulted)
        {
            e.Cancel = true;
            quitting = false;
            Show();
            RefreshState();
            MessageBox.Show(AppText.Get("inputReleaseFailed"), "RalroRia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The static SystemEvents handlers are removed before the engine and its parts are
        // disposed; nativeInput goes after host because the host was built on it.
        timer.Stop(); timer.Dispose(); SystemEvents.SessionSwitch -= OnSessionSwitch; SystemEvents.PowerModeChanged -= OnPowerMode;
        host.Changed -= OnHostChanged;
        bluetooth?.Dispose(); advertisement?.Dispose(); host.Dispose(); nativeInput?.Dispose();
        tray.Dispose(); hints.Dispose();
        qr.Image?.Dispose();
        if (evidenceDirectory != null) File.Delete(Path.Combine(evidenceDirectory, "pairing.private"));
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The fonts are disposed after base disposal, once the controls that use them have been
        // disposed.
        if (disposing) textScale?.Dispose();
        base.Dispose(disposing);
        if (disposing) { bodyFont.Dispose(); headingFont.Dispose(); }
    }

    /// <summary>
    /// Sets quitting so that OnFormClosing exits instead of hiding.
    /// </summary>
    internal void Quit() { quitting = true; Close(); }
    /// <summary>
    /// Value equality drives the device-list comparison in RefreshState.
    /// </summary>
    private sealed record DeviceChoice(string Id, string Name);
    private sealed record LanguageChoice(string Id, string Name)
    {
        /// <summary>
        /// The ComboBox displays ToString, so it shows the name, and PreferredLanguageWidth
        /// measures the same text.
        /// </summary>
        public override string ToString() => Name;
    }
}
