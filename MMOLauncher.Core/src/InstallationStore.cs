/*
 * Keeps the launcher's install state in state.json under the root, plus one JSON manifest per
 * client slot and a folder of files for each slot id. Every public operation goes through
 * RunAsync, which holds a one-at-a-time gate, reads state.json afresh and passes it to the
 * operation. Changes are persisted through Save, which bumps the revision and writes atomically.
 * An activated slot stays pending until committed or rolled back. The slot it replaced is kept as
 * the previous known-good one for rollback.
 */
using System.Text.Json;

namespace MMO.Launcher.Core;

/// <summary>
/// A manifest is written per slot on activation. The tree hash, platform and executable name come
/// from the catalog artifact, and the activation id is generated anew each time.
/// </summary>
sealed record ClientSlotManifest(string ReleaseId, string Executable, string Platform, string TreeHash, string ActivationId);

/// <summary>
/// The installation root: state.json, the client slots A and B with their manifests, and partial
/// downloads. Every state or manifest write is durable and atomic; one call runs at a time.
/// </summary>
public sealed class InstallationStore
{
    /// <summary>
    /// The gate serializes every operation, so reads and writes of state.json cannot interleave.
    /// Only the wait for the gate observes the cancellation token.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly DurableAtomicJsonWriter writer;

    public InstallationStore(string root)
        : this(root, null)
    {
    }

    internal InstallationStore(string root, IDurableAtomicJsonObserver? observer)
    {
        Root = Path.GetFullPath(root);
        // CreateFileSystem throws on any platform other than Linux, so constructing a store does
        // too.
        writer = new DurableAtomicJsonWriter(DurableAtomicJsonWriter.CreateFileSystem(), observer);
    }

    public string Root { get; }

    private string StatePath => Path.Combine(Root, "state.json");

    public string GetSlotRoot(string slotId) => Path.Combine(Root, "slots", slotId);

    public string GetDownloadPath(string sha256) => Path.Combine(Root, "downloads", sha256 + ".partial");

    public Task<InstallationState> LoadAsync(CancellationToken cancellationToken) =>
        RunAsync(state => state, cancellationToken);

    /// <summary>
    /// Empties the slot that is not current and removes its manifest, ready for extraction.
    /// </summary>
    public Task<string> PrepareInactiveSlotAsync(CancellationToken cancellationToken) => RunAsync(state =>
    {
        // Any current value other than "A", including none, selects A. Current A selects B.
        string slotId = state.CurrentSlot == "A" ? "B" : "A";
        string slotRoot = GetSlotRoot(slotId);
        // The manifest is removed first, so if removing the folder fails, the slot has no manifest
        // rather than one describing partly deleted files.
        writer.Delete(ManifestPath(slotId));
        if (Directory.Exists(slotRoot))
        {
            Directory.Delete(slotRoot, recursive: true);
        }
        Directory.CreateDirectory(slotRoot);
        return slotId;
    }, cancellationToken);

    /// <summary>
    /// Makes the slot current and pending until its first start reports health; the old current
    /// slot becomes the previous known-good one.
    /// </summary>
    public Task<ActivatedClientSlot> ActivateAsync(
        string slotId,
        string releaseId,
        UpdateArtifact artifact,
        CancellationToken cancellationToken) => RunAsync(state =>
    {
        var manifest = new ClientSlotManifest(releaseId, artifact.Executable, artifact.Platform, artifact.TreeHash, Guid.NewGuid().ToString("N"));
        // The manifest is written before the state that names the slot, so it is on disk when
        // state.json first calls the slot current. Example: with current A on r1, activating B for
        // r2 leaves current B, pending B, previous slot A and previous release r1.
        writer.Write(ManifestPath(slotId), manifest);
        state = Save(state with
        {
            PreviousKnownGoodSlot = state.CurrentSlot,
            PreviousReleaseId = state.CurrentReleaseId,
            CurrentSlot = slotId,
            CurrentReleaseId = releaseId,
            PendingSlot = slotId,
            LastActivationId = manifest.ActivationId
        });
        return ToActivatedSlot(slotId, manifest, state);
    }, cancellationToken);

    /// <summary>
    /// The current slot, or null when no release is installed.
    /// </summary>
    public Task<ActivatedClientSlot?> GetLaunchSlotAsync(CancellationToken cancellationToken) => RunAsync(state =>
        state.CurrentReleaseId is null
            ? null
            : ToActivatedSlot(
                state.CurrentSlot,
                Read<ClientSlotManifest>(ManifestPath(state.CurrentSlot))
                    ?? throw new InvalidDataException($"Slot {state.CurrentSlot} has no manifest."),
                state), cancellationToken);

    /// <summary>
    /// The pending mark is cleared only when the expected slot is the one pending. A commit for any
    /// other slot throws and leaves the state unchanged.
    /// </summary>
    public Task<InstallationState> CommitPendingAsync(string expectedSlotId, CancellationToken cancellationToken) => RunAsync(state =>
        state.PendingSlot == expectedSlotId
            ? Save(state with { PendingSlot = null })
            : throw new InvalidOperationException($"Slot {expectedSlotId} is not pending."), cancellationToken);

    public Task<InstallationState> RollbackPendingAsync(string expectedSlotId, CancellationToken cancellationToken) => RunAsync(state =>
        state.PendingSlot == expectedSlotId
            ? RollBack(state)
            : throw new InvalidOperationException($"Slot {expectedSlotId} is not pending."), cancellationToken);

    /// <summary>
    /// Unlike RollbackPendingAsync, this checks the current slot, so it also applies after the
    /// pending mark has been committed.
    /// </summary>
    public Task<InstallationState> RecoverCorruptCurrentAsync(string expectedSlotId, CancellationToken cancellationToken) => RunAsync(state =>
        state.CurrentSlot == expectedSlotId
            ? RollBack(state)
            : throw new InvalidOperationException($"Slot {expectedSlotId} is not current."), cancellationToken);

    /// <summary>
    /// True only the first time it is called for a release.
    /// </summary>
    public Task<bool> MarkReleaseNotesShownAsync(string releaseId, CancellationToken cancellationToken) => RunAsync(state =>
    {
        // Only the latest shown release id is stored. A match returns false without writing
        // anything.
        if (state.LastShownReleaseId == releaseId)
        {
            return false;
        }
        Save(state with { LastShownReleaseId = releaseId });
        return true;
    }, cancellationToken);

    /// <summary>
    /// Raises the floor below which a catalog counts as a rollback.
    /// </summary>
    public Task<InstallationState> RaiseMetadataFloorAsync(long metadataVersion, string sha256, CancellationToken cancellationToken) => RunAsync(state =>
        metadataVersion > state.HighestMetadataVersion
            ? Save(state with { HighestMetadataVersion = metadataVersion, HighestMetadataSha256 = sha256 })
            : state, cancellationToken);

    /// <summary>
    /// Swaps back to the previous known-good slot and clears it, so a second rollback without a new
    /// activation throws. Example: current B, previous A and pending B become current A with no
    /// pending and no previous slot.
    /// </summary>
    private InstallationState RollBack(InstallationState state) => Save(state with
    {
        CurrentSlot = state.PreviousKnownGoodSlot ?? throw new InvalidOperationException("There is no previous known-good slot."),
        CurrentReleaseId = state.PreviousReleaseId,
        PendingSlot = null,
        PreviousKnownGoodSlot = null,
        PreviousReleaseId = null
    });

    private async Task<T> RunAsync<T>(Func<InstallationState, T> operation, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Creating the slots folder also creates the root. The writer needs both, because it
            // opens the target's folder rather than creating it.
            Directory.CreateDirectory(Path.Combine(Root, "slots"));
            // A missing state.json starts from a default state. A damaged one throws from Read.
            return operation(Read<InstallationState>(StatePath) ?? new InstallationState());
        }
        finally
        {
            gate.Release();
        }
    }

    private InstallationState Save(InstallationState state)
    {
        // Every save increments the revision, even when nothing else changed.
        state = state with { StateRevision = state.StateRevision + 1 };
        writer.Write(StatePath, state);
        return state;
    }

    private string ManifestPath(string slotId) => Path.Combine(Root, "slots", slotId + ".json");

    private ActivatedClientSlot ToActivatedSlot(string slotId, ClientSlotManifest manifest, InstallationState state) => new(
        slotId,
        GetSlotRoot(slotId),
        Path.Combine(GetSlotRoot(slotId), manifest.Executable),
        manifest.Platform,
        manifest.TreeHash,
        state);

    private static T? Read<T>(string path)
    {
        if (!File.Exists(path))
        {
            // For a manifest this default is null, which GetLaunchSlotAsync turns into an error.
            // RunAsync replaces a missing state with a new one.
            return default;
        }
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), DurableAtomicJsonWriter.JsonOptions);
        }
        catch (JsonException exception)
        {
            // JSON that is malformed or breaks the nullable and required rules of JsonOptions
            // becomes InvalidDataException, so callers see one error type for a damaged file.
            throw new InvalidDataException($"{path} is damaged.", exception);
        }
    }
}
