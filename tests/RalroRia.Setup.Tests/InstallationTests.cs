/*
 * Tests Installation against a private temporary folder, an in-memory registry and a verifier that
 * accepts every package, so only the manifest hashes and version rules decide. Each test first
 * builds a payload folder with Package and then calls Install, Uninstall or RecoverPending. It
 * then checks the installed files, the receipt, the transaction file and the registration. The
 * cases are a fresh install, an upgrade, a full uninstall, recovery from a failed upgrade, a
 * refused downgrade, a tampered payload and a user-edited installed file.
 */
using System.Text.Json;
using RalroRia.Setup;

namespace RalroRia.Setup.Tests;

public sealed class InstallationTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own random root, and
    /// Dispose deletes that whole tree.
    /// </summary>
    private readonly string temp = Path.Combine(Path.GetTempPath(), "ralroria-setup-" + Guid.NewGuid().ToString("N"));
    private readonly InstallLayout layout;
    private readonly MemoryRegistry registry = new();
    private readonly Installation installation;

    public InstallationTests()
    {
        layout = new InstallLayout(Path.Combine(temp, "Programs", "RalroRia"), Path.Combine(temp, "Data"));
        installation = new Installation(layout, registry, new AcceptingVerifier());
    }

    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>
    /// Each file's content is its name plus the version, for example "RalroRia.exe 1.2.0", so a
    /// test can tell which version is on disk. The manifest hashes are taken from the files as
    /// written, so any later change to a file makes its hash stale.
    /// </summary>
    private string Package(string version)
    {
        var directory = Path.Combine(temp, "payload-" + version);
        Directory.CreateDirectory(directory);
        foreach (var name in Installation.PackageFiles) File.WriteAllText(Path.Combine(directory, name), name + " " + version);
        var manifest = new PackageManifest(Installation.Product, version, Installation.PackageFiles.ToDictionary(name => name, name => Installation.Hash(Path.Combine(directory, name))));
        File.WriteAllText(Path.Combine(directory, "package.json"), JsonSerializer.Serialize(manifest));
        return directory;
    }

    private string Installed(string name) => File.ReadAllText(Path.Combine(layout.Directory, name));

    [Fact]
    public void InstallCopiesFilesWritesReceiptAndRegisters()
    {
        installation.Install(Package("1.0.0"));
        Assert.All(Installation.PackageFiles, name => Assert.Equal(name + " 1.0.0", Installed(name)));
        Assert.Equal("1.0.0", Installation.ReadPackage(Path.Combine(layout.Directory, ".ralroria-install.json")).Version);
        // The registration records the product, the version and the full path of the install
        // folder.
        Assert.Equal(new Registration(Installation.Product, "1.0.0", Path.GetFullPath(layout.Directory)), registry.Read());
        Assert.False(File.Exists(Path.Combine(layout.Directory, ".ralroria-transaction.json")));
    }

    [Fact]
    public void UpgradeReplacesFilesAndRegistration()
    {
        installation.Install(Package("1.0.0"));
        installation.Install(Package("1.2.0"));
        Assert.Equal("RalroRia.exe 1.2.0", Installed("RalroRia.exe"));
        Assert.Equal("1.2.0", registry.Read()!.Version);
        // After an upgrade, no subdirectory of any kind is left in the install folder.
        Assert.Empty(Directory.GetDirectories(layout.Directory));
    }

    [Fact]
    public void UninstallWithDeleteDataRemovesEverythingOwned()
    {
        installation.Install(Package("1.0.0"));
        Directory.CreateDirectory(layout.DataDirectory);
        File.WriteAllText(Path.Combine(layout.DataDirectory, "identity.dpapi"), "id");
        File.WriteAllText(Path.Combine(layout.DataDirectory, "preferences.json"), "{}");
        registry.WriteStartup(layout.StartupCommand);
        installation.Uninstall(deleteSavedData: true);
        Assert.False(Directory.Exists(layout.Directory));
        Assert.Empty(Directory.GetFiles(layout.DataDirectory));
        Assert.Null(registry.ReadStartup());
        Assert.Null(registry.Read());
    }

    [Fact]
    public void RecoverPendingRollsBackAnInterruptedUpgrade()
    {
        installation.Install(Package("1.0.0"));
        // Broken makes Write throw, so the 1.1.0 install fails with its transaction file still on
        // disk. Restore throws as well, so Broken has to be cleared before RecoverPending can put
        // 1.0.0 back.
        registry.Broken = true;
        Assert.Throws<InvalidOperationException>(() => installation.Install(Package("1.1.0")));
        Assert.True(File.Exists(Path.Combine(layout.Directory, ".ralroria-transaction.json")));
        registry.Broken = false;
        installation.RecoverPending();
        Assert.All(Installation.PackageFiles, name => Assert.Equal(name + " 1.0.0", Installed(name)));
        Assert.Equal("1.0.0", registry.Read()!.Version);
        Assert.False(File.Exists(Path.Combine(layout.Directory, ".ralroria-transaction.json")));
    }

    [Fact]
    public void DowngradeIsRefused()
    {
        installation.Install(Package("2.0.0"));
        // Installing a lower version over a higher one throws, and the 2.0.0 files stay in place.
        Assert.Throws<InvalidDataException>(() => installation.Install(Package("1.0.0")));
        Assert.Equal("RalroRia.exe 2.0.0", Installed("RalroRia.exe"));
    }

    [Fact]
    public void PayloadHashMismatchIsRefused()
    {
        var payload = Package("1.0.0");
        // Appending after Package ran makes this file's content differ from the hash in
        // package.json.
        File.AppendAllText(Path.Combine(payload, "Uninstall.exe"), "tampered");
        Assert.Throws<InvalidDataException>(() => installation.Install(payload));
        // The failed install creates no install folder and writes no registration.
        Assert.False(Directory.Exists(layout.Directory));
        Assert.Null(registry.Read());
    }

    [Fact]
    public void ChangedInstalledFileIsPreserved()
    {
        installation.Install(Package("1.0.0"));
        File.WriteAllText(Path.Combine(layout.Directory, "RalroRia.exe"), "edited by the user");
        // A file that no longer matches its recorded hash blocks both uninstall and upgrade. The
        // edit and the registration both survive.
        Assert.Throws<InvalidDataException>(() => installation.Uninstall(deleteSavedData: false));
        Assert.Throws<InvalidDataException>(() => installation.Install(Package("1.1.0")));
        Assert.Equal("edited by the user", Installed("RalroRia.exe"));
        Assert.NotNull(registry.Read());
    }

    /// <summary>
    /// Verify returns without checking anything, so the verifier never rejects a package in these
    /// tests.
    /// </summary>
    private sealed class AcceptingVerifier : IPackageVerifier
    {
        public void Verify(string directory, PackageManifest manifest) { }
    }

    /// <summary>
    /// Registration and startup live in fields. Read and ReadStartup return null when nothing is
    /// stored, despite their non-nullable signatures.
    /// </summary>
    private sealed class MemoryRegistry : IInstallationRegistry
    {
        private Registration? registration;
        private string? startup;
        public bool Broken { get; set; }
        public Registration Read() => registration!;
        /// <summary>
        /// Broken affects only Write and Restore; Remove and WriteStartup always succeed.
        /// </summary>
        public void Write(Registration value) { if (Broken) throw new InvalidOperationException("registry unavailable"); registration = value; }
        public void Restore(Registration value) { if (Broken) throw new InvalidOperationException("registry unavailable"); registration = value; }
        public void Remove() => registration = null;
        public string ReadStartup() => startup!;
        public void WriteStartup(string command) => startup = command;
    }
}
