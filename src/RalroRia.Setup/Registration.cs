namespace RalroRia.Setup;

/// <summary>
/// What the installer declares about an installation, so an integration can resolve the install
/// root itself instead of the user maintaining it.
/// </summary>
public sealed record Registration(string Product, string Version, string Directory);

/// <summary>
/// Where RalroRia is installed on this machine.
/// </summary>
/// <remarks>
/// Per-user: no administrator rights are needed, and every user gets their own copy.
/// </remarks>
public sealed record InstallLayout(string Directory, string DataDirectory)
{
    /// <summary>The per-user layout for the current user.</summary>
    public static InstallLayout ForCurrentUser()
    {
        // LocalApplicationData is a per-user, non-roaming folder the user can write to, so
        // installing needs no administrator rights and each user's copy stays on this machine.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Program files and data get sibling folders, neither nested inside the other.
        return new InstallLayout(
            Path.Combine(local, "Programs", "RalroRia"),
            Path.Combine(local, "RalroRia"));
    }

    /// <summary>The executable integrations target.</summary>
    public string Executable => Path.Combine(Directory, "RalroRia.exe");

    /// <summary>
    /// How the operating system should start the launcher at sign-in: the quoted
    /// <see cref="Executable"/> path.
    /// </summary>
    public string StartupCommand => "\"" + Executable + "\"";
}
