using System.Security.Cryptography;
using System.Text.Json;

namespace RalroRia.Core;

/// <summary>
/// The host id and the paired devices with their keys, kept as JSON protected with DPAPI for the
/// current user.
/// </summary>
public sealed class ProtectedIdentityStore(string? path = null)
{
    private readonly string path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalroRia", "identity.dpapi");

    /// <summary>Reads the saved identity, or creates and saves a new one when there is none.</summary>
    public StoredIdentity Load()
    {
        if (!File.Exists(path))
        {
            var created = new StoredIdentity(Guid.NewGuid().ToString("N"), []);
            Save(created);
            return created;
        }
        try
        {
            var json = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            var identity = JsonSerializer.Deserialize<StoredIdentity>(json);
            if (identity?.HostId is null || identity.Devices is null) throw new InvalidDataException("Identity is incomplete");
            return identity;
        }
        catch (Exception error) when (error is CryptographicException or JsonException)
        {
            throw new InvalidDataException("Identity cannot be read", error);
        }
    }

    public void Save(StoredIdentity identity)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(identity), null, DataProtectionScope.CurrentUser));
        File.Move(temp, path, true);
    }
}

public sealed record StoredIdentity(string HostId, List<StoredDevice> Devices);

public sealed record StoredDevice(string Id, string Name, byte[] Key);
