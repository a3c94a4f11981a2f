/*
 * Tests the installation store, the game launcher's commit-or-rollback of slots, interrupted state
 * writes, release-note marking and game-server status parsing. Each test works in a fresh
 * temporary root from NewRoot, so tests share no state.
 */
using System.Text;
using MMO.Launcher.Core;
using Xunit;

namespace MMO.Launcher.Tests;

public sealed class CoreTests
{
    /// <summary>
    /// The script of the client kept in the test output, reused as the content of installed slots.
    /// </summary>
    internal static readonly string StandInClient = Path.Combine(AppContext.BaseDirectory, "GameClient", "start.sh");

    /// <summary>
    /// A new GUID folder per call keeps every store separate.
    /// </summary>
    internal static string NewRoot() => Path.Combine(Path.GetTempPath(), "mmo-launcher-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Writes one script into a new inactive slot, marks it executable and activates it. Only the
    /// tree hash is computed from the slot; the other artifact fields are fixed values. With
    /// commit, the pending slot is also committed.
    /// </summary>
    private static async Task<string> InstallAsync(InstallationStore store, string releaseId, string script, bool commit = false)
    {
        string slotId = await store.PrepareInactiveSlotAsync(default);
        string executable = Path.Combine(store.GetSlotRoot(slotId), "start.sh");
        await File.WriteAllTextAsync(executable, script);
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The hash is taken after the script is written, so the recorded tree hash matches the
        // slot's content.
        string treeHash = await new ClientInstallationVerifier().ComputeTreeHashAsync(store.GetSlotRoot(slotId));
        await store.ActivateAsync(slotId, releaseId, new UpdateArtifact("linux-x64", "https://localhost/c", 1, new string('0', 64), treeHash, "start.sh"), default);
        if (commit)
        {
            await store.CommitPendingAsync(slotId, default);
        }
        return slotId;
    }

    [Fact]
    public async Task PendingSlotWhoseClientSignalsReadyIsCommitted()
    {
        var store = new InstallationStore(NewRoot());
        await InstallAsync(store, "r1", File.ReadAllText(StandInClient));

        // Launches the pending slot and passes "2" to the client script.
        GameLaunchResult result = await new GameClientLauncher(store).LaunchCurrentAsync(["2"]);

        Assert.True(result.Healthy, result.Message);
        InstallationState state = await store.LoadAsync(default);
        Assert.Null(state.PendingSlot);
        Assert.Equal("r1", state.CurrentReleaseId);
    }

    [Fact]
    public async Task PendingSlotWhoseClientExitsWithoutSignalIsRolledBack()
    {
        var store = new InstallationStore(NewRoot());
        string goodSlot = await InstallAsync(store, "r1", File.ReadAllText(StandInClient), commit: true);
        // This script exits with code 1 and never signals readiness, so launching it must roll
        // back to goodSlot and clear the pending slot.
        await InstallAsync(store, "r2", "#!/bin/sh\nexit 1\n");

        GameLaunchResult result = await new GameClientLauncher(store).LaunchCurrentAsync();

        Assert.False(result.Healthy);
        InstallationState state = await store.LoadAsync(default);
        Assert.Equal((goodSlot, "r1", null), (state.CurrentSlot, state.CurrentReleaseId, state.PendingSlot));
    }

    [Fact]
    public async Task CurrentSlotWithAlteredFileIsRecoveredToPreviousKnownGood()
    {
        var store = new InstallationStore(NewRoot());
        string goodSlot = await InstallAsync(store, "r1", File.ReadAllText(StandInClient), commit: true);
        string alteredSlot = await InstallAsync(store, "r2", File.ReadAllText(StandInClient), commit: true);
        // Changing a file after commit changes the slot's tree hash. The launch must report
        // unhealthy and fall back to r1.
        File.AppendAllText(Path.Combine(store.GetSlotRoot(alteredSlot), "start.sh"), "# altered\n");

        GameLaunchResult result = await new GameClientLauncher(store).LaunchCurrentAsync(["2"]);

        Assert.False(result.Healthy);
        InstallationState state = await store.LoadAsync(default);
        Assert.Equal((goodSlot, "r1"), (state.CurrentSlot, state.CurrentReleaseId));
    }

    /// <summary>
    /// Records every checkpoint the store reports. When InterruptBeforeRename is set, it throws at
    /// BeforeRename to cut a write short.
    /// </summary>
    private sealed class InterruptingObserver : IDurableAtomicJsonObserver
    {
        public List<DurableAtomicJsonCheckpoint> Seen { get; } = [];
        public bool InterruptBeforeRename { get; set; }

        public void OnCheckpoint(DurableAtomicJsonCheckpointContext context)
        {
            Seen.Add(context.Checkpoint);
            if (InterruptBeforeRename && context.Checkpoint == DurableAtomicJsonCheckpoint.BeforeRename)
            {
                throw new IOException("interrupted");
            }
        }
    }

    [Fact]
    public async Task StateWriteInterruptedBeforeRenameLeavesEarlierStateReadable()
    {
        string root = NewRoot();
        var observer = new InterruptingObserver();
        var store = new InstallationStore(root, observer);
        Assert.True(await store.MarkReleaseNotesShownAsync("r1", default));
        // A full write reports the first six checkpoint values, in the order they are declared.
        Assert.Equal(Enum.GetValues<DurableAtomicJsonCheckpoint>()[..6], observer.Seen);

        observer.InterruptBeforeRename = true;
        await Assert.ThrowsAsync<IOException>(() => store.MarkReleaseNotesShownAsync("r2", default));

        // A new store on the same root still reads r1, because the interrupted write never
        // replaced the file.
        Assert.Equal("r1", (await new InstallationStore(root).LoadAsync(default)).LastShownReleaseId);
    }

    [Fact]
    public async Task ReleaseNotesAreNewOncePerRelease()
    {
        var store = new InstallationStore(NewRoot());
        Assert.True(await store.MarkReleaseNotesShownAsync("r1", default));
        // Marking the same release twice returns false the second time; a different release is new
        // again.
        Assert.False(await store.MarkReleaseNotesShownAsync("r1", default));
        Assert.True(await store.MarkReleaseNotesShownAsync("r2", default));
    }

    [Fact]
    public void GameServerStatusTakesFreshReportAndRefusesStaleOrRepeatedProperty()
    {
        // A report 30 seconds old counts as Online. One 5 minutes old, or one with a repeated
        // "status" property, gives Unknown.
        var now = new DateTimeOffset(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);
        static ReadOnlyMemory<byte> Report(string observedAt, string extra = "") => Encoding.UTF8.GetBytes(
            $$"""{"schemaVersion":1,"service":"game-world","observedAtUtc":"{{observedAt}}","status":"online"{{extra}}}""");

        Assert.Equal(GameServerAvailability.Online, GameServerStatus.Parse(Report("2026-12-13T09:59:30Z"), now).Availability);
        Assert.Equal(GameServerStatus.Unknown, GameServerStatus.Parse(Report("2026-12-13T09:55:00Z"), now));
        Assert.Equal(GameServerStatus.Unknown, GameServerStatus.Parse(Report("2026-12-13T09:59:30Z", ""","status":"offline" """), now));
    }
}
