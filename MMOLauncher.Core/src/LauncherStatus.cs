/*
 * Immutable snapshot of the launcher phase, a message, release names and optional download
 * progress.
 */
namespace MMO.Launcher.Core;

public sealed record LauncherStatus(
    LauncherPhase Phase,
    string Message,
    string? InstalledRelease,
    string? OfferedRelease,
    DownloadProgress? Download);
