/*
 * A test window holding one large text box. It writes a JSON snapshot of its text, focus,
 * foreground, cursor and mouse state to probe.json, and polls the same directory for
 * probe-command.json. Shown activates the window, focuses the editor, saves once and starts a 150
 * ms timer. Each tick may run one command, then updates the complete flag and saves again, so
 * probe.json is refreshed roughly every tick.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RalroRia.Windows;

internal sealed class AcceptanceProbe : Form
{
    /// <summary>
    /// The editor counts as complete only when its text is exactly this string followed by "\r\n",
    /// the line break a multiline TextBox inserts for Return.
    /// </summary>
    internal const string Expected = "RalroRia Windows Привет 你好 नमस्ते 🎬";
    private readonly string directory;
    private readonly TextBox editor = new() { Multiline = true, AcceptsReturn = true, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 16) };
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 150 };
    /// <summary>
    /// Once set, the flag stays set; only the "clear" command resets it.
    /// </summary>
    private bool complete;

    public AcceptanceProbe(string directory)
    {
        this.directory = directory; Text = "RalroRia Input Verification"; Width = 620; Height = 340; Left = 80; Top = 100; FormBorderStyle = FormBorderStyle.Sizable; StartPosition = FormStartPosition.Manual; TopMost = true; Controls.Add(editor);
        Shown += (_, _) => { Activate(); editor.Focus(); Save(); timer.Start(); };
        timer.Tick += (_, _) =>
        {
            var commandPath = Path.Combine(directory, "probe-command.json");
            // Unknown operations fall through the switch. The listed exceptions, such as a missing
            // "operation" property or bad JSON, are swallowed so the tick still saves.
            if (File.Exists(commandPath)) try
            {
                var text = File.ReadAllText(commandPath);
                // The command file is deleted before parsing, so each command, including a
                // malformed one, is consumed only once.
                File.Delete(commandPath);
                using var command = JsonDocument.Parse(text);
                switch (command.RootElement.GetProperty("operation").GetString())
                {
                    case "focus": Activate(); editor.Focus(); break;
                    case "clear": editor.Clear(); complete = false; Activate(); editor.Focus(); break;
                    // Returning skips the Save that would otherwise follow Close.
                    case "finish": Close(); return;
                }
            }
            catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException or InvalidOperationException) { }
            // |= keeps an earlier success even if the text changes later.
            complete |= editor.Text == Expected + "\r\n";
            Save();
        };
        FormClosed += (_, _) => timer.Dispose();
    }

    [StructLayout(LayoutKind.Sequential)] private struct PointNative { public int X, Y; }
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out PointNative point);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out int process);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(PointNative point);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window, uint flags);

    private void Save()
    {
        GetCursorPos(out var cursor);
        var center = editor.PointToScreen(new Point(editor.Width / 2, editor.Height / 2));
        GetWindowThreadProcessId(GetForegroundWindow(), out var foregroundProcess);
        // WindowFromPoint returns the child control under the editor's center, and GetAncestor
        // with GA_ROOT (2) climbs to the top-level window to compare with this form.
        var atWindow = WindowFromPoint(new() { X = center.X, Y = center.Y });
        var observation = new
        {
            process = Environment.ProcessId,
            session = Process.GetCurrentProcess().SessionId,
            complete,
            edited = editor.Text.Length,
            expected = editor.Text.StartsWith(Expected, StringComparison.Ordinal),
            returnReceived = editor.Text.EndsWith("\r\n", StringComparison.Ordinal),
            legacyReturnReceived = editor.Text.EndsWith('\n'),
            focused = editor.Focused,
            foreground = GetForegroundWindow() == Handle,
            ownForeground = foregroundProcess == Environment.ProcessId,
            ownCenter = GetAncestor(atWindow, 2) == Handle,
            leftDown = (GetAsyncKeyState(1) & 0x8000) != 0,
            window = new { x = Left, y = Top, width = Width, height = Height },
            cursor = new { x = cursor.X, y = cursor.Y },
            center = new { x = center.X, y = center.Y },
            controlAvailable = new WindowsInput().CanControl,
        };
        var path = Path.Combine(directory, "probe.json");
        // Writing to a .tmp file and then moving it over probe.json means readers see either the
        // old or the new full snapshot. Write failures are ignored until the next tick.
        try { File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(observation)); File.Move(path + ".tmp", path, true); }
        catch (IOException) { }
    }
}
