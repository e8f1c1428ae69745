/*
 * Builds a TCP and a UDP firewall rule for one executable, named from a hash of the owner SID, and
 * checks, creates or deletes them through the network policy. Every public operation first
 * compares any existing rules under those names with the expected ones and throws if one differs.
 * Configure adds only the missing rules and, if an add fails, deletes the ones it added before
 * rethrowing.
 */
using System.Security.Cryptography;
using System.Text;

namespace RalroRia.Setup;

public sealed class LocalNetworkAccess(INetworkPolicy policy, string executable, string ownerSid)
{
    public IReadOnlyList<NetworkRule> Expected { get {
        // Accepts only SID-shaped text: an "S-1-" prefix, at most 128 characters, and only digits,
        // dashes and 'S'.
        if (!ownerSid.StartsWith("S-1-", StringComparison.Ordinal) || ownerSid.Length > 128 || ownerSid.Any(c => !char.IsAsciiDigit(c) && c != '-' && c != 'S')) throw new InvalidDataException("Invalid Windows owner identity");

        // The first 16 hex characters (64 bits) of the SHA-256 give the same rule names every time
        // for a given owner.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ownerSid))).Substring(0, 16);
        string owner = Installation.Product + ":" + ownerSid;

        return new[] {
            new NetworkRule("RalroRia-" + hash + "-TCP", owner, executable, 6, 1, 1, 7, "LocalSubnet", false, true),

            new NetworkRule("RalroRia-" + hash + "-UDP", owner, executable, 17, 1, 1, 7, "LocalSubnet", false, true)
        };
    } }

    /// <summary>
    /// Rules match when every field is equal, except Program and RemoteAddresses, which are
    /// compared ignoring case.
    /// </summary>
    static bool Same(NetworkRule a, NetworkRule b) => a with { Program = b.Program, RemoteAddresses = b.RemoteAddresses } == b && string.Equals(a.Program, b.Program, StringComparison.OrdinalIgnoreCase) && string.Equals(a.RemoteAddresses, b.RemoteAddresses, StringComparison.OrdinalIgnoreCase);

    public bool IsConfigured() {
        foreach (NetworkRule rule in Expected) {
            IReadOnlyList<NetworkRule> existing = policy.Find(rule.Name);

            if (existing.Any(item => !Same(item,rule))) throw new InvalidDataException("Firewall rule is not owned or was changed");

            // Returns false at the first missing rule, so later rules are not checked.
            if (existing.Count==0) return false;
        }
        return true;
    }

    void ValidateAll () { foreach (NetworkRule rule in Expected) if (policy.Find(rule.Name).Any(item => !Same(item,rule))) throw new InvalidDataException("Firewall rule is not owned or was changed"); }

    public void Configure () {
        ValidateAll();
        List<NetworkRule> created = [];
        // On failure, removes only rules this call created that still match, leaving changed ones
        // untouched.
        try { foreach (NetworkRule rule in Expected) if (policy.Find(rule.Name).Count==0) { policy.Add(rule); created.Add(rule); } }
        catch { foreach (NetworkRule rule in created) if (policy.Find(rule.Name).All(item => Same(item,rule))) policy.Remove(rule.Name); throw; }
    }


    public void Remove () {
        ValidateAll();

        foreach (NetworkRule rule in Expected) {
						if (policy.Find(rule.Name).Count > 0) policy.Remove(rule.Name);
        }
    }
}
