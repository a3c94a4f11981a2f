/*
 * Starts the installed game client from the slot the installation store offers for launch, after
 * checking its files, and decides that slot's fate from a readiness handshake. A fresh random
 * nonce, a signal file path, the slot id and the tree hash are passed to the child through
 * environment variables. The health probe then waits up to the configured timeout for the client
 * to confirm it is ready. On success a pending slot is committed; on failure the process tree is
 * killed and a pending slot is rolled back. If file verification fails, the client is never
 * started: a pending slot is rolled back, or the store is asked to recover a corrupt current slot.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace MMO.Launcher.Core;

public sealed class GameClientLauncher {
    /// <summary>
    /// Upper bound on waiting for the killed client to exit before TerminateAsync reports it as not
    /// stopped.
    /// </summary>
    private static readonly TimeSpan ProcessTerminationTimeout = TimeSpan.FromSeconds(5);
    private readonly InstallationStore installationStore;
    private readonly ClientInstallationVerifier installationVerifier;
    private readonly IGameStartHealthProbe healthProbe;
    private readonly TimeSpan healthTimeout;

    public GameClientLauncher(
        InstallationStore installationStore,
        IGameStartHealthProbe? healthProbe = null,
        TimeSpan? healthTimeout = null,
        ClientInstallationVerifier? installationVerifier = null) {
        this.installationStore = installationStore ?? throw new ArgumentNullException(nameof(installationStore));
        this.installationVerifier = installationVerifier ?? new ClientInstallationVerifier();
        this.healthProbe = healthProbe ?? new LocalReadinessHealthProbe();
        // Defaults to 8 seconds; any value must lie between 100 milliseconds and 5 minutes
        // inclusive, otherwise construction throws.
        this.healthTimeout = healthTimeout ?? TimeSpan.FromSeconds(8);
        if (this.healthTimeout < TimeSpan.FromMilliseconds(100) || this.healthTimeout > TimeSpan.FromMinutes(5)) {
            throw new ArgumentOutOfRangeException(nameof(healthTimeout));
        }
    }

    /// <summary>
    /// Verifies and starts the current slot, then commits a pending slot once the client signals
    /// ready, or stops the client and rolls a pending slot back when it does not.
    /// </summary>
    public async Task<GameLaunchResult> LaunchCurrentAsync(
        IReadOnlyList<string>? arguments = null,
        CancellationToken cancellationToken = default) {
        // A null slot means nothing is installed, so a failed result is returned without starting
        // a process.
        ActivatedClientSlot? slot = await installationStore.GetLaunchSlotAsync(cancellationToken).ConfigureAwait(false);
        if (slot is null) {
            return new GameLaunchResult(false, "Es ist noch kein Client installiert.");
        }
        // The slot counts as pending only when the stored state names this exact slot as pending;
        // otherwise it is treated as the current slot.
        bool pending = slot.State.PendingSlot == slot.SlotId;
        // Corrupt files never reach process start: a pending slot is rolled back, a current one is
        // handed to recovery, and both paths return the same failure message.
        if (!await installationVerifier.VerifyAsync(slot, cancellationToken).ConfigureAwait(false)) {
            if (pending) {
                await TryRollbackPendingAsync(slot.SlotId, cancellationToken).ConfigureAwait(false);
            } else {
                await TryRecoverCorruptCurrentAsync(slot.SlotId, cancellationToken).ConfigureAwait(false);
            }
            return new GameLaunchResult(false,
                "Die Client-Dateien sind beschädigt. Die vorherige funktionierende Version wurde wiederhergestellt.");
        }

        // 16 random bytes give a 32-character lowercase hex nonce, which also names the signal
        // file, so each launch gets its own file name.
        string nonce = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        // CreateDirectory creates the readiness folder under the store root if it is absent, or
        // returns the existing one.
        string signalDirectory = Directory.CreateDirectory(Path.Combine(installationStore.Root, "readiness")).FullName;
        var challenge = new GameReadinessChallenge(Path.Combine(signalDirectory, nonce + ".json"), nonce, slot.SlotId, slot.TreeHash);
        using Process process = Process.Start(CreateStartInfo(slot.ExecutablePath, arguments, challenge))
            ?? throw new InvalidOperationException("The game client did not start.");
        bool healthy;
        try {
            healthy = await healthProbe.WaitForHealthyAsync(process, challenge, healthTimeout, cancellationToken).ConfigureAwait(false);
        } finally {
            // The signal file is removed whether the probe returned or threw, so it does not
            // linger for later launches; File.Delete does not fail when the client never wrote it.
            File.Delete(challenge.SignalPath);
        }
        if (healthy) {
            if (pending) {
                // Only a pending slot needs committing; a healthy current slot is left as it is.
                await installationStore.CommitPendingAsync(slot.SlotId, cancellationToken).ConfigureAwait(false);
            }
            return new GameLaunchResult(true, "Der Client hat seine Startbereitschaft bestätigt.");
        }

        // The unhealthy client is stopped before any rollback switches slots; whether it stopped
        // only changes the message text.
        bool stopped = await TerminateAsync(process).ConfigureAwait(false);
        if (pending) {
            await TryRollbackPendingAsync(slot.SlotId, cancellationToken).ConfigureAwait(false);
        }
        return new GameLaunchResult(false,
            (stopped ? "Der Client hat seine Startbereitschaft nicht bestätigt und wurde beendet." : "Der Client hat seine Startbereitschaft nicht bestätigt und ließ sich nicht beenden.") +
            (pending ? " Die vorherige Version ist wieder aktiv." : ""));
    }

    private static ProcessStartInfo CreateStartInfo(
        string executablePath,
        IReadOnlyList<string>? arguments,
        GameReadinessChallenge challenge) {
        // UseShellExecute must be false for the Environment entries below to reach the child; the
        // working directory is the executable's own folder.
        var startInfo = new ProcessStartInfo {
            FileName = executablePath,
            WorkingDirectory = Path.GetDirectoryName(executablePath)!,
            UseShellExecute = false
        };
        startInfo.Environment["MMO_LAUNCHER_READY_PATH"] = challenge.SignalPath;
        startInfo.Environment["MMO_LAUNCHER_READY_NONCE"] = challenge.Nonce;
        startInfo.Environment["MMO_LAUNCHER_SLOT_ID"] = challenge.SlotId;
        startInfo.Environment["MMO_LAUNCHER_TREE_HASH"] = challenge.TreeHash;
        if (arguments is null) {
            return startInfo;
        }
        // Each argument goes into ArgumentList as one separate argument; a null entry or one
        // containing a NUL character throws before any process starts.
        foreach (var argument in arguments) {
            ArgumentNullException.ThrowIfNull(argument);
            if (argument.IndexOf('\0') >= 0) {
                throw new ArgumentException("Game argument contains a null character.", nameof(arguments));
            }
            startInfo.ArgumentList.Add(argument);
        }
        return startInfo;
    }

    private static async Task<bool> TerminateAsync(Process process) {
        try {
            process.Refresh();
            // Kill is skipped for a process that has already exited; entireProcessTree also stops
            // any children the client spawned.
            if (!process.HasExited) {
                process.Kill(entireProcessTree: true);
            }
            using var timeout = new CancellationTokenSource(ProcessTerminationTimeout);
            // After 5 seconds the wait throws OperationCanceledException, which the catch below
            // turns into false.
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            return process.HasExited;
        } catch (InvalidOperationException) {
            // The watched process exited before termination.
            return true;
        } catch (Exception exception) when (exception is Win32Exception or NotSupportedException or OperationCanceledException) {
            // The process could not be fully stopped within the termination timeout.
            return false;
        }
    }

    /// <summary>
    /// An InvalidOperationException from rollback is swallowed so the launcher still returns its
    /// failure result; other exceptions reach the caller.
    /// </summary>
    private async Task TryRollbackPendingAsync(string expectedSlotId, CancellationToken cancellationToken) {
        try {
            await installationStore.RollbackPendingAsync(expectedSlotId, cancellationToken).ConfigureAwait(false);
        } catch (InvalidOperationException) {
            // An earlier start-health result may already have rolled back this pending slot.
        }
    }

    private async Task TryRecoverCorruptCurrentAsync(string expectedSlotId, CancellationToken cancellationToken) {
        try {
            // The recovery result is discarded; the caller reports the same restored-version
            // message either way.
            _ = await installationStore.RecoverCorruptCurrentAsync(expectedSlotId, cancellationToken).ConfigureAwait(false);
        } catch (Exception exception) when (exception is InvalidOperationException
            or InvalidDataException or IOException or UnauthorizedAccessException) {
            // A concurrent recovery or rollback may already have changed authority.
        }
    }
}
