/*
 * Declares reading, writing, restoring and removing a registration, plus reading and writing a
 * startup command.
 */
namespace RalroRia.Setup;

public interface IInstallationRegistry
{
    Registration Read();
    void Write(Registration registration);
    void Restore(Registration registration);
    void Remove();
    string ReadStartup();
    void WriteStartup(string command);
}
