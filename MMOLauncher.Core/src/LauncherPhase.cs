/*
 * Launcher states, from Idle through checking, downloading and activation to Ready or Failed.
 */
namespace MMO.Launcher.Core;

public enum LauncherPhase
{
    Idle,
    Checking,
    UpdateAvailable,
    UpToDate,
    Downloading,
    Verifying,
    Extracting,
    Activating,
    Ready,
    Failed
}
