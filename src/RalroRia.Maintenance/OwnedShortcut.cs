/*
 * Creates and removes one shortcut file through the shell's COM link object. Ensure saves the link
 * under a temporary name and moves it to the final path only after Save succeeds. Remove loads the
 * existing link and deletes it only when it matches what Ensure would write. Both methods guard
 * the path first and release the COM object on every exit.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using RalroRia.Setup;

namespace RalroRia.Maintenance;

public sealed partial class OwnedShortcut
{
    private string path, executable;
    public OwnedShortcut(string path, string executable)
    { this.path = path; this.executable = executable; }

    public void Ensure()
    {
        Installation.GuardPath(path);
        if (File.Exists(path)) return;
        string directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // The staging file sits in the target's own folder, and the finally block deletes it
        // whenever Save or Move failed.
        string staged = Path.Combine(directory, ".ralroria-" + Guid.NewGuid().ToString("N") + ".lnk");
        var link = (IShellLink)new ShellLink();
        try {
            link.SetPath(executable);
            link.SetArguments("");
            link.SetWorkingDirectory(Path.GetDirectoryName(executable)!);
            link.SetDescription("RalroRia");
            link.SetIconLocation(executable, 0);
            ((IPersistFile)link).Save(staged, true);
            // File.Move without overwrite throws if a file appeared at the path after the
            // existence check; the staged copy is then removed in the finally block.
            File.Move(staged, path);
        } finally {
            Marshal.FinalReleaseComObject(link);
            if (File.Exists(staged)) File.Delete(staged);
        }
    }

    public void Remove()
    {
        Installation.GuardPath(path);
        if (!File.Exists(path)) return;
        var link = (IShellLink)new ShellLink();
        try {
            // A file that does not load as a shell link is left in place rather than deleted.
            try { ((IPersistFile)link).Load(path, 0); } catch (COMException) { return; }
            var target = new StringBuilder(32768);
            link.GetPath(target, target.Capacity, 0, 0x4);
            var arguments = new StringBuilder(32768);
            link.GetArguments(arguments, arguments.Capacity);
            var working = new StringBuilder(32768);
            link.GetWorkingDirectory(working, working.Capacity);
            // The shortcut is deleted only if all three checks hold: the target equals the
            // executable, there are no arguments, and the working directory equals the
            // executable's folder, both paths compared case-insensitively.
            if (string.Equals(target.ToString(), executable, StringComparison.OrdinalIgnoreCase) &&
                arguments.Length == 0 &&
                string.Equals(working.ToString(), Path.GetDirectoryName(executable), StringComparison.OrdinalIgnoreCase))
                File.Delete(path);
        } finally { Marshal.FinalReleaseComObject(link); }
    }

    /// <summary>The shell's link coclass, created as IShellLink.</summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink { }

    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLink
    {
        /// <summary>
        /// For an IUnknown-based interface, declaration order fixes the native vtable slots, so
        /// every method is declared in order even though only a few are called.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int length, IntPtr findData, uint flags);
        void GetIDList(out IntPtr list); void SetIDList(IntPtr list);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder description, int length);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int length);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int length);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short key); void SetHotkey(short key);
        void GetShowCmd(out int command); void SetShowCmd(int command);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int length, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }
}
