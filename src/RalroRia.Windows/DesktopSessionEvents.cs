/*
 * Translates Windows session and power notifications into pause reasons on the given HostEngine:
 * lock or logoff sets Locked, unlock or logon clears it, suspend sets Sleeping and resume clears
 * it.
 */
using RalroRia.Core;
using Microsoft.Win32;

namespace RalroRia.Windows;

internal static class DesktopSessionEvents
{
    internal static void SessionChanged(HostEngine host, SessionSwitchReason reason)
    {
        // Any other switch reason, such as a remote connect, leaves the pause state unchanged.
        if (reason is SessionSwitchReason.SessionLock or SessionSwitchReason.SessionLogoff)
            host.SetPauseReason(PauseReason.Locked, true);

        if (reason is SessionSwitchReason.SessionUnlock or SessionSwitchReason.SessionLogon)
            host.SetPauseReason(PauseReason.Locked, false);
    }

    internal static void PowerChanged(HostEngine host, PowerModes mode)
    {
        // Power modes other than Suspend and Resume, such as StatusChange, change nothing.
        if (mode == PowerModes.Suspend)
            host.SetPauseReason(PauseReason.Sleeping, true);

        if (mode == PowerModes.Resume)
            host.SetPauseReason(PauseReason.Sleeping, false);
    }
}
