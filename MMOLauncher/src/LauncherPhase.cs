/*
 * Ten named launcher states, from Checking through Launching, plus Offline and Failed.
 */
namespace MMO.Launcher;

public enum LauncherPhase
{
    Checking,
    UpdateAvailable,
    Downloading,
    Paused,
    Verifying,
    Installing,
    Ready,
    Launching,
    Offline,
    Failed,
}
