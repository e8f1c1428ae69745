namespace RalroRia.Setup;

/// <summary>
/// The manifest describing a release package: the product name, the version the artifacts were
/// built for, and a digest for each artifact. Keys are the artifact file names.
/// </summary>
public sealed record PackageManifest(string Product, string Version, Dictionary<string, string> Files);
