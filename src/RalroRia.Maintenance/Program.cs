/*
 * Entry point for the maintenance tool: it checks the OS version and architecture, verifies its
 * own signature, then dispatches the prepare, install, network and uninstall commands while
 * holding two named mutexes. These commands refuse to run elevated. When firewall rules must
 * change, Network relaunches this executable through the runas verb with a firewall-add or
 * firewall-remove command, and ElevatedFirewall handles that command before any mutex is taken.
 * Exceptions are mapped to exit codes 21 to 24 by type.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using RalroRia.Setup;

namespace RalroRia.Maintenance;

internal static class Program
{
    private const string UninstallBranch = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\RalroRia";
    private const string StartupBranch = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    [STAThread] private static int Main(string[] args)
    {
        try {
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000) || RuntimeInformation.OSArchitecture != Architecture.X64) return 10;
            PublisherTrust.VerifyFile(Environment.ProcessPath!);
            // The elevated relaunch from Network arrives here with three arguments and is routed
            // before the elevation check, which would otherwise reject it with 12.
            if (args.Length == 3 && (args[0] == "firewall-add" || args[0] == "firewall-remove"))
                return ElevatedFirewall(args[0], args[1], args[2]);
            if (Elevated()) return 12;
            var layout = InstallLayout.ForCurrentUser();
            string sid = WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException("Windows user unavailable");
            // The user's SID in the name allows one maintenance run per Windows user. An abandoned
            // mutex counts as acquired, and one that is held elsewhere gives exit code 13.
            using var serialization = new Mutex(false, "Local\\RalroRia-Maintenance-" + sid);
            bool serialized = false;
            try { serialized = serialization.WaitOne(0); } catch (AbandonedMutexException) { serialized = true; }
            if (!serialized) return 13;
            try {
            // A second mutex, named from the user name, must also be free, otherwise exit code 14.
            // It is released before the serialization mutex on the way out.
            using var processMutex = new Mutex(false, "Local\\RalroRia-" + Environment.UserName);
            bool locked = false;
            try { locked = processMutex.WaitOne(0); } catch (AbandonedMutexException) { locked = true; }
            if (!locked) return 14;
            try {
            var shortcut = new OwnedShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "RalroRia.lnk"), layout.Executable);
            var registration = new UserRegistration(Microsoft.Win32.Registry.CurrentUser, UninstallBranch, StartupBranch, shortcut);
            var installation = new Installation(layout, registration, new PublisherTrust());
            if (args.Length == 2 && args[0] == "prepare") {
                string directory = Path.GetFullPath(args[1]); Installation.GuardPath(directory);
                string version = FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).ProductVersion ?? throw new InvalidDataException("Version missing");
                // The manifest maps each name in PackageFiles to the hash of that file in the
                // given folder and takes its version from this executable's ProductVersion. It is
                // written as package.json only after the signature and version checks pass.
                var manifest = new PackageManifest(Installation.Product, version, Installation.PackageFiles.ToDictionary(name => name, name => Installation.Hash(Path.Combine(directory, name))));
                new PublisherTrust().Verify(directory, manifest);
                File.WriteAllText(Path.Combine(directory, "package.json"), System.Text.Json.JsonSerializer.Serialize(manifest));
                return 0;
            }
            if (args.Length == 2 && args[0] == "install") { installation.Install(Path.GetFullPath(args[1])); return 0; }
            if (args.Length == 1 && args[0] == "network") {
                installation.RecoverPending();
                return Network(layout, sid, false);
            }
            // Accepts uninstall alone or uninstall delete-data, the second form setting
            // deleteSavedData. Pending work is recovered and firewall rules removed first, and a
            // non-zero result from that step stops the uninstall with that code.
            if ((args.Length == 1 || args.Length == 2) && args[0] == "uninstall" && (args.Length == 1 || args[1] == "delete-data")) {
                installation.RecoverPending();
                int cleanup = Network(layout, sid, true);
                if (cleanup != 0) return cleanup;
                installation.Uninstall(deleteSavedData: args.Length == 2);
                return 0;
            }
            return 10;
            } finally { processMutex.ReleaseMutex(); }
            } finally { serialization.ReleaseMutex(); }
        }
        catch (InvalidDataException) { return 21; }
        catch (UnauthorizedAccessException) { return 22; }
        catch (IOException) { return 23; }
        catch (Exception) { return 24; }
    }

    private static bool Elevated()
    {
        return new WindowsPrincipal(WindowsIdentity.GetCurrent())
            .IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static int Network(InstallLayout layout, string sid, bool remove)
    {
        Installation.GuardPath(layout.Directory);
        using (var policy = new FirewallPolicy())
        {
            var access = new LocalNetworkAccess(policy, layout.Executable, sid);
            // The state is checked unelevated first, returning 0 without a prompt when adding
            // finds the rules configured or removing finds none of the expected rules. The policy
            // is disposed before the elevated child starts.
            if (!remove && access.IsConfigured()) return 0;
            if (remove && access.Expected.All(rule => policy.Find(rule.Name).Count == 0))
                return 0;
        }
        var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
        start.ArgumentList.Add(remove ? "firewall-remove" : "firewall-add");
        start.ArgumentList.Add(layout.Directory); start.ArgumentList.Add(sid);
        // The child's exit code is passed through; native error 1223 from the launch is reported
        // as 20.
        try { using var process = Process.Start(start) ?? throw new InvalidOperationException("Windows approval unavailable"); process.WaitForExit(); return process.ExitCode; }
        catch (System.ComponentModel.Win32Exception x) when (x.NativeErrorCode == 1223) { return 20; }
    }

    private static int ElevatedFirewall(string operation, string root, string sid)
    {
        if (!Elevated() || !Path.IsPathFullyQualified(root)) return 12;
        root = Path.GetFullPath(root);
        Installation.GuardPath(root);
        // Only a folder named RalroRia directly inside a folder named Programs is accepted.
        if (!string.Equals(Path.GetFileName(root), "RalroRia", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(Path.GetDirectoryName(root)), "Programs", StringComparison.OrdinalIgnoreCase)) return 10;
        // The folder's owner SID must equal the SID passed by the unelevated caller. The install
        // record must name this product, and its executable must be signed with a hash equal to
        // the recorded one; any mismatch returns 21.
        if (!string.Equals(new DirectoryInfo(root).GetAccessControl().GetOwner(typeof(SecurityIdentifier))?.Value, sid, StringComparison.Ordinal)) return 21;
        var package = Installation.ReadPackage(Path.Combine(root, ".ralroria-install.json"));
        if (package.Product != Installation.Product) return 21;
        string target = Path.Combine(root, "RalroRia.exe"); PublisherTrust.VerifyFile(target);
        if (!package.Files.TryGetValue("RalroRia.exe", out string? expected) || Installation.Hash(target) != expected) return 21;
        using var policy = new FirewallPolicy();
        var access = new LocalNetworkAccess(policy, target, sid);
        if (operation == "firewall-add") access.Configure(); else access.Remove();
        return 0;
    }
}
