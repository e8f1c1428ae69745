/*
 * Immutable record of a named network rule for one program, with most fields defaulted.
 */
namespace RalroRia.Setup;

public sealed record NetworkRule(string Name, string Description, string Program, int Protocol, int Direction = 1, int Action = 1, int Profiles = 7, string RemoteAddresses = "LocalSubnet", bool EdgeTraversal = false, bool Enabled = true);
