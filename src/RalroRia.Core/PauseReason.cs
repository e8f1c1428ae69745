namespace RalroRia.Core;

/// <summary>Why the host ignores input; any reason pauses it.</summary>
[Flags]
public enum PauseReason
{
    None = 0,
    User = 1,
    Locked = 2,
    Sleeping = 4
}
