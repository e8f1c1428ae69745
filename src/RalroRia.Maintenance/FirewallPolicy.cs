/*
 * Reads, adds and removes Windows Firewall rules by name through a COM policy object that is
 * created with the instance. Each method fetches the live Rules collection, works on it, and
 * releases every COM object it obtained in finally blocks. Dispose releases the shared policy, so
 * no call should follow it.
 */
using RalroRia.Setup;
using System.Runtime.InteropServices;

namespace RalroRia.Maintenance;

public sealed class FirewallPolicy : INetworkPolicy, IDisposable
{
    /// <summary>
    /// Passing true to GetTypeFromProgID makes construction throw if the ProgID is not registered.
    /// </summary>
    private readonly dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true))!;

    public IReadOnlyList<NetworkRule> Find(string name)
    {
        List<NetworkRule> rules = [];
        dynamic coll = policy.Rules;
        try
        {
            foreach (dynamic r in coll)
            {
                try
                {
                    // The comparison is exact and case-sensitive, and every matching rule is
                    // collected, so the result may hold several rules or none.
                    if ((string)r.Name != name)
                    {
                        continue;
                    }
                    // A rule with a service name, interface types other than "All", or local
                    // addresses, local ports or remote ports set to anything but empty or "*" is
                    // reported with Profiles -1 instead of its real value.
                    bool custom = !string.IsNullOrEmpty((string)r.ServiceName) ||
                        !string.IsNullOrEmpty((string)r.LocalAddresses) && (string)r.LocalAddresses != "*" ||
                        !string.IsNullOrEmpty((string)r.LocalPorts) && (string)r.LocalPorts != "*" ||
                        !string.IsNullOrEmpty((string)r.RemotePorts) && (string)r.RemotePorts != "*" ||
                        (string)r.InterfaceTypes != "All";
                    rules.Add(new NetworkRule((string)r.Name, (string)r.Description, (string)r.ApplicationName,
                        (int)r.Protocol, (int)r.Direction, (int)r.Action, custom ? -1 : (int)r.Profiles, (string)r.RemoteAddresses,
                        (bool)r.EdgeTraversal, (bool)r.Enabled));
                }
                finally { Marshal.FinalReleaseComObject(r); }
            }
        }
        finally { Marshal.FinalReleaseComObject(coll); }
        return rules;
    }

    public void Add(NetworkRule rule)
    {
        dynamic fwRule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true))!;
        // coll stays null until Rules is fetched, so a failure while setting properties releases
        // only fwRule.
        dynamic coll = null;
        try
        {
            fwRule.Name = rule.Name;
            fwRule.Description = rule.Description;
            fwRule.Grouping = "RalroRia";
            fwRule.ApplicationName = rule.Program;
            fwRule.Protocol = rule.Protocol;
            fwRule.Direction = rule.Direction;
            fwRule.RemoteAddresses = rule.RemoteAddresses;
            fwRule.Profiles = rule.Profiles;
            fwRule.Action = rule.Action;
            fwRule.EdgeTraversal = rule.EdgeTraversal;
            fwRule.InterfaceTypes = "All";
            fwRule.Enabled = rule.Enabled;
            coll = policy.Rules;
            coll.Add(fwRule);
        }
        finally
        {
            if (coll != null) Marshal.FinalReleaseComObject(coll);
            Marshal.FinalReleaseComObject(fwRule);
        }
    }

    public void Remove(string name)
    {
        dynamic coll = policy.Rules;
        try { coll.Remove(name); }
        finally { Marshal.FinalReleaseComObject(coll); }
    }

    public void Dispose() => Marshal.FinalReleaseComObject(policy);
}
