/*
 * Tests LocalNetworkAccess against an in-memory firewall policy whose rules are looked up and
 * removed by exact name. The tests cover adding the expected rules, finding them configured,
 * removing only the rules it owns, and refusing rules that share its names but differ in content.
 * They also cover refusing a malformed SID.
 */
using RalroRia.Setup;

namespace RalroRia.Setup.Tests;

public sealed class LocalNetworkAccessTests
{
    private const string Sid = "S-1-5-21-1004336348-1177238915-682003330-1001";
    private const string Executable = @"C:\Users\someone\AppData\Local\Programs\RalroRia\RalroRia.exe";
    private readonly MemoryPolicy policy = new();

    [Fact]
    public void ConfigureAddsTcpAndUdpRulesThatAreFoundConfigured()
    {
        var access = new LocalNetworkAccess(policy, Executable, Sid);
        Assert.False(access.IsConfigured());
        access.Configure();
        // 6 and 17 are the IP protocol numbers for TCP and UDP; the TCP rule is added first.
        Assert.Equal(new[] { 6, 17 }, policy.Rules.Select(rule => rule.Protocol));
        Assert.All(policy.Rules, rule => Assert.Equal(Executable, rule.Program));
        // The executable path is compared without regard to case: an upper-cased path still counts
        // as configured.
        Assert.True(new LocalNetworkAccess(policy, Executable.ToUpperInvariant(), Sid).IsConfigured());
    }

    [Fact]
    public void RemoveDeletesOwnedRulesOnly()
    {
        var access = new LocalNetworkAccess(policy, Executable, Sid);
        policy.Add(new NetworkRule("Someone else's rule", "other", "other.exe", 6));
        access.Configure();
        access.Remove();
        Assert.Equal("Someone else's rule", Assert.Single(policy.Rules).Name);
    }

    [Fact]
    public void ForeignOrChangedRuleIsRefused()
    {
        var access = new LocalNetworkAccess(policy, Executable, Sid);
        var tcp = access.Expected[0];
        // This rule has the expected name but another program, so Configure and Remove throw
        // rather than overwrite or delete it.
        policy.Add(tcp with { Program = @"C:\other.exe" });
        Assert.Throws<InvalidDataException>(() => access.Configure());
        Assert.Throws<InvalidDataException>(() => access.Remove());
        policy.Rules.Clear();
        policy.Add(tcp with { RemoteAddresses = "*" });
        Assert.Throws<InvalidDataException>(() => access.IsConfigured());
        // A SID containing ';' is refused before any rule is added.
        Assert.Throws<InvalidDataException>(() => new LocalNetworkAccess(policy, Executable, "S-1-5;rm").Configure());
    }

    private sealed class MemoryPolicy : INetworkPolicy
    {
        public List<NetworkRule> Rules { get; } = [];
        /// <summary>
        /// Find returns a copy, and Add allows duplicate names.
        /// </summary>
        public IReadOnlyList<NetworkRule> Find(string name) => Rules.Where(rule => rule.Name == name).ToList();
        public void Add(NetworkRule rule) => Rules.Add(rule);
        public void Remove(string name) => Rules.RemoveAll(rule => rule.Name == name);
    }
}
