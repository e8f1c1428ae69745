/*
 * Installs and uninstalls a fixed set of package files in one directory as a journaled
 * transaction. Install first checks the payload's manifest, file hashes and verifier outside the
 * lock. It then works under an exclusive lock file: it stages copies, writes an uncommitted
 * journal, swaps files while moving the old ones aside, updates the registry and the marker
 * manifest, and marks the journal committed. Each locked operation first runs Recover. Recover
 * finishes a committed journal by cleaning up, or rolls back an uncommitted one, so an interrupted
 * run is settled before the next one starts. Paths that pass through reparse points are refused.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RalroRia.Setup;

public sealed class Installation(InstallLayout layout, IInstallationRegistry registry, IPackageVerifier verifier)
{
    /// <summary>
    /// Manifests must list exactly these names. This order also sets the order of staging, swapping
    /// and rollback.
    /// </summary>
    public static IReadOnlyList<string> PackageFiles { get; } = Array.AsReadOnly(new[] { "RalroRia.exe", "RalroRia.Maintenance.exe", "Uninstall.exe", "ThirdPartyNotices.txt", "NSIS-COPYING.txt" });
    public const string Product = "org.ralroriaapp.windows";
    /// <summary>
    /// These user data files live in DataDirectory. They are moved aside only when an uninstall
    /// asks for data deletion, so a rollback can put them back.
    /// </summary>
    private static readonly string[] SavedFiles = { "identity.dpapi", "preferences.json" };
    private const string MarkerName = ".ralroria-install.json";
    private const string JournalName = ".ralroria-transaction.json";
    private const string LockName = ".ralroria-maintenance.lock";
    private readonly InstallLayout layout = layout;
    private readonly IInstallationRegistry registry = registry;
    private readonly IPackageVerifier verifier = verifier;
    /// <summary>
    /// Normalized full path. ValidateRegistration compares the registry directory to it
    /// case-insensitively.
    /// </summary>
    private string Root => Path.GetFullPath(layout.Directory);
    private string Marker => Path.Combine(Root, MarkerName);
    private string JournalPath => Path.Combine(Root, JournalName);

    /// <summary>
    /// Yields 64 lowercase hex characters of SHA-256. Callers compare hashes case-insensitively.
    /// </summary>
    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static PackageManifest ReadPackage(string path)
    {
        // The size is checked before reading. JSON that deserializes to null is rejected as well.
        if (new FileInfo(path).Length > 32 * 1024) throw new InvalidDataException("Package metadata too large");
        return JsonSerializer.Deserialize<PackageManifest>(File.ReadAllText(path)) ?? throw new InvalidDataException("Invalid package");
    }

    /// <summary>
    /// The version must survive a round trip through Version.ToString, so "1.2.0" passes but "1.02"
    /// fails because it parses to 1.2. Files must hold exactly the five package names (ordinal),
    /// and each hash must be 64 hex digits.
    /// </summary>
    private static void Validate(PackageManifest manifest) { if (manifest.Product != Product || !Version.TryParse(manifest.Version, out var parsed) || parsed.ToString() != manifest.Version || manifest.Files == null || manifest.Files.Count != PackageFiles.Count || PackageFiles.Any(name => !manifest.Files.ContainsKey(name)) || manifest.Files.Any(pair => !PackageFiles.Contains(pair.Key, StringComparer.Ordinal) || pair.Value.Length != 64 || !pair.Value.All(Uri.IsHexDigit))) throw new InvalidDataException("Invalid package manifest"); }

    /// <summary>
    /// Walks from the path up to its root. Entries that don't exist yet are skipped, so this can
    /// guard a path before it is created.
    /// </summary>
    public static void GuardPath(string path)
    {
        for (var current = new DirectoryInfo(Path.GetFullPath(path)); current != null; current = current.Parent)
            if ((File.Exists(current.FullName) || Directory.Exists(current.FullName)) && (File.GetAttributes(current.FullName) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked paths are not supported");
    }

    private void ValidateRegistration(Registration? registration)
    {
        // A null registration is accepted as "nothing registered".
        if (registration is not null && (registration.Product != Product || !string.Equals(registration.Directory, Root, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Installation registry entry is not owned");
    }

    /// <summary>
    /// Returns null only when there is no marker and no entry in Root matches a package name
    /// case-insensitively. Untracked files therefore block installation instead of being
    /// overwritten.
    /// </summary>
    private PackageManifest? ReadInstalled()
    {
        GuardPath(Root);
        GuardPath(Marker);
        if (File.Exists(Marker))
        {
            var current = ReadPackage(Marker);
            Validate(current);
            return current;
        }
        if (Directory.Exists(Root) && Directory.EnumerateFileSystemEntries(Root).Any(p => PackageFiles.Contains(Path.GetFileName(p), StringComparer.OrdinalIgnoreCase))) throw new InvalidDataException("Unregistered application files are not owned");
        return null;
    }

    /// <summary>
    /// Writes to a unique sibling temp file and then moves it over the target, so the target holds
    /// either the old or the new full content. The finally removes the temp file if the move
    /// failed.
    /// </summary>
    private static void AtomicJson<T>(string path, T value)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private void Execute(Action action)
    {
        GuardPath(Root);
        GuardPath(layout.DataDirectory);
        Directory.CreateDirectory(Root);
        var lockPath = Path.Combine(Root, LockName);
        GuardPath(lockPath);
        // FileShare.None makes a second process fail here instead of running concurrently.
        using var hold = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            // Recovery runs under the lock and before the action, so the action sees a settled
            // directory.
            Recover();
            action();
        }
        finally { hold.Dispose(); File.Delete(lockPath); if (!Directory.EnumerateFileSystemEntries(Root).Any()) Directory.Delete(Root); }
    }

    public void Install(string payloadDirectory)
    {
        GuardPath(payloadDirectory);
        var next = ReadPackage(Path.Combine(payloadDirectory, "package.json"));
        Validate(next);
        foreach (var item in next.Files)
        {
            var source = Path.Combine(payloadDirectory, item.Key);
            GuardPath(source);
            // A missing payload file fails the hash check.
            if (!File.Exists(source) || !string.Equals(Hash(source), item.Value, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package hash mismatch");
        }
        verifier.Verify(payloadDirectory, next);

        Execute(() =>
        {
            var previous = ReadInstalled();
            var registration = registry.Read();
            ValidateRegistration(registration);
            // Equal versions pass, so reinstalling the same version is allowed.
            if (previous is not null && Version.Parse(next.Version) < Version.Parse(previous.Version)) throw new InvalidDataException("Downgrade is not supported");
            // Any installed file that differs from its recorded hash aborts the operation before
            // anything changes.
            if (previous is not null) foreach (var item in previous.Files) RequireOwnedFile(Path.Combine(Root, item.Key), item.Value);
            // The journal captures the previous manifest, registration and startup command that a
            // rollback restores.
            var journal = new Journal(Guid.NewGuid().ToString("N"), "install", false, previous, next, registration, registry.ReadStartup(), false);
            var stage = Stage(journal);
            Directory.CreateDirectory(stage);
            try
            {
                foreach (var name in PackageFiles)
                {
                    var staged = Path.Combine(stage, "new-" + name);
                    File.Copy(Path.Combine(payloadDirectory, name), staged);
                    // Re-hashing the staged copy catches a payload file changing between the check
                    // and the copy.
                    RequireOwnedFile(staged, next.Files[name]);
                }
                // The journal is written only after staging succeeds. The catch below uses its
                // existence to choose between rollback and a plain stage cleanup.
                AtomicJson(JournalPath, journal);
                foreach (var name in PackageFiles)
                {
                    var destination = Path.Combine(Root, name);
                    if (File.Exists(destination)) File.Move(destination, Path.Combine(stage, "old-" + name));
                    File.Move(Path.Combine(stage, "new-" + name), destination);
                }
                registry.Write(new Registration(Product, next.Version, Root));
                AtomicJson(Marker, next);
                // Commit point: from here on, Recover cleans up instead of rolling back.
                AtomicJson(JournalPath, journal with { Committed = true });
            }
            catch { if (File.Exists(JournalPath)) Rollback(journal); else CleanupStage(journal); throw; }
            CleanupStage(journal);
            File.Delete(JournalPath);
        });
    }

    public void RecoverPending()
    {
        // Returns early so a missing directory is not created just to take the lock.
        if (!Directory.Exists(Root)) return;
        Execute(() =>
        {
            ReadInstalled();
            ValidateRegistration(registry.Read());
        });
    }

    public void Uninstall(bool deleteSavedData)
    {
        Execute(() =>
        {
            var installed = ReadInstalled() ?? throw new InvalidDataException("Installation receipt missing");
            var registration = registry.Read();
            ValidateRegistration(registration);
            foreach (var item in installed.Files) RequireOwnedFile(Path.Combine(Root, item.Key), item.Value);
            // Previous and Next are both the installed manifest, so Rollback finds valid hashes
            // through either one.
            var journal = new Journal(Guid.NewGuid().ToString("N"), "uninstall", false, installed, installed, registration, registry.ReadStartup(), deleteSavedData);
            Directory.CreateDirectory(Stage(journal));
            // The journal is written before any file moves, so every failure below can be rolled
            // back.
            AtomicJson(JournalPath, journal);
            try
            {
                foreach (var name in PackageFiles) File.Move(Path.Combine(Root, name), Path.Combine(Stage(journal), "old-" + name));
                if (deleteSavedData) foreach (var name in SavedFiles) { var path = Path.Combine(layout.DataDirectory, name); GuardPath(path); if (File.Exists(path)) File.Move(path, Path.Combine(Stage(journal), "data-" + name)); }
                // The startup entry is cleared only when it matches this layout's command. Any
                // other command is left alone.
                if (string.Equals(registry.ReadStartup(), layout.StartupCommand, StringComparison.OrdinalIgnoreCase)) registry.WriteStartup(null);
                registry.Remove();
                File.Delete(Marker);
                AtomicJson(JournalPath, journal with { Committed = true });
            }
            catch { Rollback(journal); throw; }
            CleanupStage(journal);
            File.Delete(JournalPath);
        });
    }

    private static void RequireOwnedFile(string path, string hash) { GuardPath(path); if (!File.Exists(path) || !string.Equals(Hash(path), hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Installed file changed; preserving it"); }
    /// <summary>
    /// The stage name is read back from a journal, so it must be a 32-hex-digit GUID. That way it
    /// can only name a directory directly under Root.
    /// </summary>
    private string Stage(Journal journal) { if (!Guid.TryParseExact(journal.Stage, "N", out _)) throw new InvalidDataException("Invalid transaction path"); var path = Path.Combine(Root, ".ralroria-stage-" + journal.Stage); GuardPath(path); return path; }

    private void Recover()
    {
        if (!File.Exists(JournalPath)) return;
        GuardPath(JournalPath);
        // The journal may carry two manifests and a registration, so its cap is larger than the
        // one in ReadPackage.
        if (new FileInfo(JournalPath).Length > 96 * 1024) throw new InvalidDataException("Transaction metadata too large");
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(JournalPath)) ?? throw new InvalidDataException("Invalid transaction");
        Validate(journal.Next);
        if (journal.Previous is not null) Validate(journal.Previous);
        ValidateRegistration(journal.Registration);
        if (journal.Operation is not ("install" or "uninstall")) throw new InvalidDataException("Invalid transaction operation");
        if (journal.Committed) { CleanupStage(journal); File.Delete(JournalPath); }
        else Rollback(journal);
    }

    /// <summary>
    /// For each file, an old- copy is hash-checked and moved back, replacing a destination only if
    /// that destination matches Next. Example: an upgrade from 1.0 to 1.1 stops after swapping two
    /// files. Those two are restored from old-. The other three still hold 1.0 and have no old-
    /// copy, so they are left as they are. New files are deleted only for a fresh install.
    /// </summary>
    private void Rollback(Journal journal)
    {
        var stage = Stage(journal);
        foreach (var name in PackageFiles)
        {
            var destination = Path.Combine(Root, name);
            GuardPath(destination);
            var old = Path.Combine(stage, "old-" + name);
            GuardPath(old);
            if (File.Exists(old))
            {
                // An old- copy with no previous manifest means the journal and the disk disagree.
                if (journal.Previous is null) throw new InvalidDataException("Unexpected rollback file");
                RequireOwnedFile(old, journal.Previous.Files[name]);
                if (File.Exists(destination)) { RequireOwnedFile(destination, journal.Next.Files[name]); File.Delete(destination); }
                File.Move(old, destination);
            }
            else if (journal.Operation == "install" && journal.Previous is null && File.Exists(destination))
            {
                RequireOwnedFile(destination, journal.Next.Files[name]);
                File.Delete(destination);
            }
        }
        // Held data is moved back only if nothing has reappeared at the destination. Otherwise it
        // throws rather than overwrite.
        if (journal.DeleteData) foreach (var name in SavedFiles) { var held = Path.Combine(stage, "data-" + name); GuardPath(held); if (File.Exists(held)) { var destination = Path.Combine(layout.DataDirectory, name); GuardPath(destination); if (File.Exists(destination)) throw new InvalidDataException("Saved data changed during rollback"); Directory.CreateDirectory(layout.DataDirectory); File.Move(held, destination); } }
        registry.Restore(journal.Registration);
        var current = registry.ReadStartup();
        // The startup command is restored only after an uninstall, only when none is set now, and
        // only if the saved one belongs to this layout.
        if (journal.Operation == "uninstall" && current is null && string.Equals(journal.Startup, layout.StartupCommand, StringComparison.OrdinalIgnoreCase)) registry.WriteStartup(journal.Startup);
        // The marker is reset to the previous manifest, or removed after a fresh install.
        if (journal.Previous is null) { if (File.Exists(Marker)) File.Delete(Marker); } else AtomicJson(Marker, journal.Previous);
        CleanupStage(journal);
        File.Delete(JournalPath);
    }

    private void CleanupStage(Journal journal)
    {
        var stage = Stage(journal);
        if (!Directory.Exists(stage)) return;
        // Only known staged names are deleted. The non-recursive Delete below then throws if
        // anything unexpected remains.
        foreach (var kind in new[] { "new-", "old-" })
            foreach (var name in PackageFiles) { var path = Path.Combine(stage, kind + name); GuardPath(path); if (File.Exists(path)) File.Delete(path); }
        foreach (var name in SavedFiles) { var path = Path.Combine(stage, "data-" + name); GuardPath(path); if (File.Exists(path)) File.Delete(path); }
        Directory.Delete(stage, false);
    }

    /// <summary>
    /// The record persisted as the transaction journal. Committed separates roll-forward from
    /// rollback, and DeleteData tells Rollback to restore moved user data.
    /// </summary>
    private sealed record Journal(string Stage, string Operation, bool Committed, PackageManifest? Previous, PackageManifest Next, Registration? Registration, string? Startup, bool DeleteData);
}
