/*
 * Declares finding network rules by name, and adding and removing them.
 */
namespace RalroRia.Setup;

public interface INetworkPolicy
{
    IReadOnlyList<NetworkRule> Find(string name);
    void Add(NetworkRule rule);
    void Remove(string name);
}
