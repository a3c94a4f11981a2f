/*
 * Immutable record of which client slot is current, pending or last known good, plus release and
 * metadata bookkeeping; new instances start at schema version 2 with slot "A" current.
 */
namespace MMO.Launcher.Core;

public sealed record InstallationState {
    public int SchemaVersion { get; init; } = 2;
    public long StateRevision { get; init; }
    public string CurrentSlot { get; init; } = "A";
    public string? PreviousKnownGoodSlot { get; init; }
    /// <summary>
    /// The launcher treats a slot as pending when its id equals this value.
    /// </summary>
    public string? PendingSlot { get; init; }
    public long HighestMetadataVersion { get; init; }
    public string? HighestMetadataSha256 { get; init; }
    public string? CurrentReleaseId { get; init; }
    public string? PreviousReleaseId { get; init; }
    public string? LastShownReleaseId { get; init; }
    public string? LastActivationId { get; init; }
}
