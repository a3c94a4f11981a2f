/*
 * Describes what the launcher UI shows at one moment as an immutable record, with a factory for
 * the state shown when the update service is unreachable.
 */
namespace MMO.Launcher;

public sealed record LauncherUiSnapshot(
    LauncherPhase Phase, string InstalledVersion, string OfferedVersion,
    string StatusTitle, string StatusDetail, double ProgressFraction,
    long BytesCompleted, long BytesTotal, double BytesPerSecond,
    TimeSpan? EstimatedRemaining, string ReleaseNotes, string? ErrorCode = null)
{
    /// <summary>
    /// Sets progress and all byte and rate counters to zero and remaining time to null; only the
    /// detail text and error code vary per call.
    /// </summary>
    public static LauncherUiSnapshot Offline(string detail, string? errorCode = null) =>
        new(LauncherPhase.Offline, "Nicht erkannt", "Nicht verfügbar", "Update-Dienst nicht erreichbar",
            detail, 0d, 0L, 0L, 0d, null,
            "Release-Informationen werden angezeigt, sobald der sichere Katalog erreichbar ist.", errorCode);
}
