/*
 * Declares a check of a directory's contents against a package manifest.
 */
namespace RalroRia.Setup;

public interface IPackageVerifier
{
    void Verify(string directory, PackageManifest manifest);
}
