using System.ComponentModel;
using System.Runtime.InteropServices;
using RalroRia.Core;

namespace RalroRia.Windows;

/// <summary>Hands a phone's input to Windows through SendInput, and remembers held buttons for ReleaseAll.</summary>
internal sealed class WindowsInput : IInputSink
{
    private const uint MouseInput = 0, KeyboardInput = 1;
    private const uint MouseMove = 0x0001, MouseWheel = 0x0800, KeyUp = 0x0002, KeyUnicode = 0x0004;
    private const ushort Return = 0x0D;
    /// <summary>
    /// These are the MOUSEEVENTF down and up flags per name. A name not listed throws
    /// KeyNotFoundException in Button before anything is sent.
    /// </summary>
    private static readonly Dictionary<string, (uint Down, uint Up)> Buttons = new()
    {
        ["left"] = (0x0002, 0x0004), ["right"] = (0x0008, 0x0010), ["middle"] = (0x0020, 0x0040)
    };
    private static readonly Dictionary<string, ushort> Keys = new()
    {
        ["enter"] = Return, ["backspace"] = 0x08, ["tab"] = 0x09, ["escape"] = 0x1B, ["left"] = 0x25, ["up"] = 0x26,
        ["right"] = 0x27, ["down"] = 0x28, ["delete"] = 0x2E, ["home"] = 0x24, ["end"] = 0x23
    };
    /// <summary>
    /// Only buttons are tracked, because Key and Text press and release in the same call.
    /// </summary>
    private readonly HashSet<string> held = [];

    /// <summary>Whether the input desktop can be opened, so that sent input reaches the user's desktop.</summary>
    public bool CanControl
    {
        get
        {
            // The handle is only a probe and is closed at once.
            var desktop = OpenInputDesktop(0, false, 0x0100);
            if (desktop == IntPtr.Zero) return false;
            CloseDesktop(desktop);
            return true;
        }
    }

    public void Move(int dx, int dy) => Send(Mouse(dx, dy, 0, MouseMove));

    public void Button(string button, bool down)
    {
        var flags = Buttons[button];
        Send(Mouse(0, 0, 0, down ? flags.Down : flags.Up));
        // held changes only after SendInput accepted the event, because Send throws otherwise.
        if (down) held.Add(button); else held.Remove(button);
    }

    /// <summary>
    /// One wheel click is 120 units, so -3 sends -360.
    /// </summary>
    public void Scroll(int clicks) => Send(Mouse(0, 0, clicks * 120, MouseWheel));

    /// <summary>Types the text as Unicode key presses; "\n" presses Enter and "\r" is skipped.</summary>
    public void Text(string text) => Send(text.Where(c => c != '\r')
        .SelectMany(c => c == '\n' ? new[] { Keyboard(Return, 0, 0), Keyboard(Return, 0, KeyUp) } : [Keyboard(0, c, KeyUnicode), Keyboard(0, c, KeyUnicode | KeyUp)])
        .ToArray());

    public void Key(string key)
    {
        var virtualKey = Keys[key];
        // Down and up go in one SendInput call, so no other input can land between them.
        Send(Keyboard(virtualKey, 0, 0), Keyboard(virtualKey, 0, KeyUp));
    }

    public void ReleaseAll()
    {
        // Iterate over a copy because held shrinks inside the loop. If a send throws, the
        // remaining buttons stay in held.
        foreach (var button in held.ToArray())
        {
            Send(Mouse(0, 0, 0, Buttons[button].Up));
            held.Remove(button);
        }
    }

    private static Input Mouse(int dx, int dy, int data, uint flags) =>
        new() { Type = MouseInput, Data = new() { Mouse = new() { Dx = dx, Dy = dy, MouseData = data, Flags = flags } } };

    /// <summary>
    /// For Unicode input, Windows takes the character in the scan-code field with a zero virtual
    /// key and the KEYEVENTF_UNICODE flag.
    /// </summary>
    private static Input Keyboard(ushort virtualKey, ushort unicode, uint flags) =>
        new() { Type = KeyboardInput, Data = new() { Keyboard = new() { VirtualKey = virtualKey, ScanCode = unicode, Flags = flags } } };

    private static void Send(params Input[] inputs)
    {
        if (inputs.Length == 0) return;
        // SendInput returns how many events it inserted; fewer than asked throws with the last
        // Win32 error.
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll")] private static extern bool CloseDesktop(IntPtr desktop);

    /// <summary>
    /// These layouts must match the native INPUT structure. The size passed is the whole struct,
    /// set by the largest union member (the mouse fields), and SendInput rejects a size that does
    /// not match.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Input { public uint Type; public InputData Data; }
    [StructLayout(LayoutKind.Explicit)] private struct InputData { [FieldOffset(0)] public MouseFields Mouse; [FieldOffset(0)] public KeyboardFields Keyboard; }
    [StructLayout(LayoutKind.Sequential)] private struct MouseFields { public int Dx, Dy, MouseData; public uint Flags, Time; public IntPtr ExtraInfo; }
    [StructLayout(LayoutKind.Sequential)] private struct KeyboardFields { public ushort VirtualKey, ScanCode; public uint Flags, Time; public IntPtr ExtraInfo; }
}
