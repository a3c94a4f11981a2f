/*
 * Adapts the core update service, installation store and game launcher to a UI that reads
 * immutable LauncherUiSnapshot records; every state change replaces the snapshot under a lock and
 * then raises SnapshotChanged outside it. Initialize, Retry, StartOrResumeUpdate and LaunchGame
 * each wait on a one-slot semaphore, so at most one runs at a time, and each registers its own
 * linked CancellationTokenSource as activeOperation so Pause and Cancel can stop it from another
 * thread. The last successful catalog check is cached in lastCheck and reused when an update is
 * started, while core status events are folded into the current snapshot as progress between those
 * publishes. DisposeAsync cancels all work, waits for the running operation to leave the gate and
 * only then releases the owned resources.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MMO.Launcher.Core;

namespace MMO.Launcher;

public sealed class ProductionLauncherUiAdapter : ILauncherUiAdapter, IAsyncDisposable
{
    /// <summary>
    /// Owned by the adapter: DisposeAsync disposes it.
    /// </summary>
    private readonly HttpClient httpClient;
    private readonly LauncherUpdateService updateService;
    private readonly InstallationStore installationStore;
    private readonly GameClientLauncher gameLauncher;
    /// <summary>
    /// Guards snapshot, lastCheck, activeOperation, pauseRequested and disposed; it is never held
    /// across an await or while handlers run.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Cancelled by DisposeAsync; every gate wait and operation token is linked to it, so disposal
    /// ends both waiting and running operations.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// One slot: serializes the public operations, and DisposeAsync takes and returns it to wait
    /// until the running one has finished.
    /// </summary>
    private readonly SemaphoreSlim operationGate = new(1, 1);
    /// <summary>
    /// State shown until the first publish: phase Checking, zero progress and bytes, and no
    /// remaining-time estimate.
    /// </summary>
    private LauncherUiSnapshot snapshot = new(
        LauncherPhase.Checking,
        "Wird ermittelt",
        "Wird ermittelt",
        "Launcher wird vorbereitet",
        "Der signierte Updatekatalog wird geprüft.",
        0,
        0,
        0,
        0,
        null,
        "Release-Informationen werden sicher geladen.");
    /// <summary>
    /// Written only when a check returns; a failed check leaves the previous value in place, and
    /// null means no check has succeeded yet.
    /// </summary>
    private UpdateCheckResult? lastCheck;
    /// <summary>
    /// Source of the operation currently inside the gate, or null; Pause, Cancel and DisposeAsync
    /// cancel through it.
    /// </summary>
    private CancellationTokenSource? activeOperation;
    /// <summary>
    /// Tells the update's cancellation handler whether to show Paused or UpdateAvailable; reset
    /// when a check or update starts and by CancelUpdateAsync.
    /// </summary>
    private bool pauseRequested;
    private bool disposed;

    public ProductionLauncherUiAdapter(
        HttpClient httpClient,
        LauncherUpdateService updateService,
        InstallationStore installationStore,
        GameClientLauncher gameLauncher)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
        this.installationStore = installationStore ?? throw new ArgumentNullException(nameof(installationStore));
        this.gameLauncher = gameLauncher ?? throw new ArgumentNullException(nameof(gameLauncher));
        // Removed again in DisposeAsync; the handler can run on the update service's thread, which
        // is why snapshot access goes through the lock.
        this.updateService.StatusChanged += OnCoreStatusChanged;
    }

    public LauncherUiSnapshot Snapshot
    {
        get
        {
            lock (sync)
            {
                return snapshot;
            }
        }
    }

    public event EventHandler<LauncherUiSnapshot>? SnapshotChanged;

    public ValueTask InitializeAsync(CancellationToken cancellationToken) => RunCheckOperationAsync(cancellationToken);

    /// <summary>
    /// Uses the cached check or runs a new one, installs when an update is offered and publishes
    /// Ready; cancellation through Pause, Cancel or disposal publishes Paused or UpdateAvailable,
    /// and any other exception publishes Failed.
    /// </summary>
    public async ValueTask StartOrResumeUpdateAsync(CancellationToken cancellationToken)
    {
        using CancellationTokenSource linkedRequest = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
        // If this wait is cancelled it throws before the try, so the gate is not released for a
        // slot that was never taken and the exception reaches the caller.
        await operationGate.WaitAsync(linkedRequest.Token).ConfigureAwait(false);
        CancellationTokenSource? operation = null;
        ActivatedClientSlot? committedSlot = null;
        try
        {
            lock (sync)
            {
                ThrowIfDisposed();
                pauseRequested = false;
                // A separate source per operation lets Pause and Cancel stop just this run without
                // cancelling lifetime or the caller's token.
                operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
                activeOperation = operation;
            }

            UpdateCheckResult? check;
            lock (sync)
            {
                check = lastCheck;
            }
            // Null means the check failed and has already published Offline, so there is nothing
            // to install.
            check ??= await CheckAndPublishAsync(operation.Token).ConfigureAwait(false);
            if (check is null)
            {
                return;
            }
            if (!check.UpdateAvailable)
            {
                Publish(ReadySnapshot(check, "Der installierte Client ist aktuell."));
                return;
            }

            // committedSlot is set only once InstallAsync returns, which is the point after which
            // the cancellation handler reports the new client as ready.
            committedSlot = await updateService.InstallAsync(check, operation.Token).ConfigureAwait(false);
            // Runs with CancellationToken.None so that a pause or cancel arriving after activation
            // does not stop the release from being recorded as shown.
            await installationStore.MarkReleaseNotesShownAsync(check.Catalog.ReleaseId, CancellationToken.None).ConfigureAwait(false);
            Publish(ReadySnapshot(check, "Update installiert. Der neue Client ist bereit."));
        }
        catch (OperationCanceledException) when (operation?.IsCancellationRequested == true)
        {
            // The install had already returned, so the new client is active; Ready is published
            // from lastCheck instead of a paused or cancelled state.
            if (committedSlot is not null)
            {
                UpdateCheckResult? committed;
                lock (sync)
                {
                    committed = lastCheck;
                }
                if (committed is not null)
                {
                    Publish(ReadySnapshot(committed, "Update installiert. Der neue Client ist bereit."));
                }
                return;
            }
            bool paused;
            UpdateCheckResult? current;
            lock (sync)
            {
                paused = pauseRequested;
                current = lastCheck;
            }
            // Keeps the versions, progress and byte counts reached so far, zeroes the rate and
            // clears the time estimate; during disposal disposed is already set, so Publish drops
            // this.
            Publish(new LauncherUiSnapshot(
                paused ? LauncherPhase.Paused : LauncherPhase.UpdateAvailable,
                Snapshot.InstalledVersion,
                current?.Catalog.Version ?? Snapshot.OfferedVersion,
                paused ? "Download pausiert" : "Update abgebrochen",
                paused
                    ? "Der bereits geladene Teil bleibt verifiziert gebunden und kann fortgesetzt werden."
                    : "Es wurde kein unvollständiger Client aktiviert. Das Update kann erneut gestartet werden.",
                Snapshot.ProgressFraction,
                Snapshot.BytesCompleted,
                Snapshot.BytesTotal,
                0,
                null,
                current?.Catalog.ReleaseNotes ?? Snapshot.ReleaseNotes));
        }
        catch (Exception exception)
        {
            // Covers failures and cancellations that did not come from this operation's source,
            // such as a timeout surfacing as OperationCanceledException.
            PublishFailure("Update fehlgeschlagen", exception);
        }
        finally
        {
            lock (sync)
            {
                // Cleared before the source is disposed so a later Pause or Cancel finds null;
                // Cancel still tolerates losing that race.
                if (ReferenceEquals(activeOperation, operation))
                {
                    activeOperation = null;
                }
            }
            operation?.Dispose();
            operationGate.Release();
        }
    }

    /// <summary>
    /// The flag is set before cancelling so the update's handler reads it and shows Paused; with no
    /// active operation only the flag changes, and the next start resets it.
    /// </summary>
    public ValueTask PauseUpdateAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        CancellationTokenSource? operation;
        lock (sync)
        {
            ThrowIfDisposed();
            pauseRequested = true;
            operation = activeOperation;
        }
        Cancel(operation);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Clears the pause flag so the interrupted update is shown as cancelled and offered again
    /// rather than paused.
    /// </summary>
    public ValueTask CancelUpdateAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        CancellationTokenSource? operation;
        lock (sync)
        {
            ThrowIfDisposed();
            pauseRequested = false;
            operation = activeOperation;
        }
        Cancel(operation);
        return ValueTask.CompletedTask;
    }

    public ValueTask RetryAsync(CancellationToken cancellationToken) => RunCheckOperationAsync(cancellationToken);

    /// <summary>
    /// Shows Launching, awaits the game launcher and publishes Failed with GAME_START_FAILED or
    /// Ready with the launcher's message; there is no separate cancellation handler, so a Pause,
    /// Cancel or disposal during launch ends in PublishFailure.
    /// </summary>
    public async ValueTask LaunchGameAsync(CancellationToken cancellationToken)
    {
        using CancellationTokenSource linkedRequest = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
        await operationGate.WaitAsync(linkedRequest.Token).ConfigureAwait(false);
        CancellationTokenSource? operation = null;
        try
        {
            lock (sync)
            {
                ThrowIfDisposed();
                operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
                activeOperation = operation;
            }

            // Captured once so the result snapshots keep the versions and notes from before the
            // launch, not fields written by core status events in between.
            LauncherUiSnapshot before = Snapshot;
            Publish(before with
            {
                Phase = LauncherPhase.Launching,
                StatusTitle = "Spiel wird gestartet",
                StatusDetail = "Der ausgewählte Client durchläuft die Startprüfung.",
                ProgressFraction = 0
            });
            GameLaunchResult result = await gameLauncher
                .LaunchCurrentAsync(cancellationToken: operation.Token)
                .ConfigureAwait(false);
            if (!result.Healthy)
            {
                Publish(new LauncherUiSnapshot(
                    LauncherPhase.Failed,
                    before.InstalledVersion,
                    before.OfferedVersion,
                    "Spielstart fehlgeschlagen",
                    result.Message,
                    0,
                    0,
                    0,
                    0,
                    null,
                    before.ReleaseNotes,
                    "GAME_START_FAILED"));
                return;
            }

            Publish(before with
            {
                Phase = LauncherPhase.Ready,
                StatusTitle = "Spiel läuft",
                StatusDetail = result.Message,
                ProgressFraction = 1
            });
        }
        catch (Exception exception)
        {
            PublishFailure("Spielstart fehlgeschlagen", exception);
        }
        finally
        {
            lock (sync)
            {
                if (ReferenceEquals(activeOperation, operation))
                {
                    activeOperation = null;
                }
            }
            operation?.Dispose();
            operationGate.Release();
        }
    }

    /// <summary>
    /// A second call returns at once; disposed is set first so no later publish reaches handlers.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        CancellationTokenSource? operation;
        lock (sync)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            operation = activeOperation;
            activeOperation = null;
        }

        // Unsubscribed before cancelling so no core status is folded into a snapshot after
        // disposal starts.
        updateService.StatusChanged -= OnCoreStatusChanged;
        Cancel(operation);
        await lifetime.CancelAsync().ConfigureAwait(false);
        // Acquiring the gate means the running operation's finally block has released it; only
        // after that are the semaphore and lifetime source, which that operation still uses,
        // disposed.
        await operationGate.WaitAsync().ConfigureAwait(false);
        operationGate.Release();
        lifetime.Dispose();
        httpClient.Dispose();
        operationGate.Dispose();
        // Drops all subscribers so the adapter holds no references to UI handlers.
        SnapshotChanged = null;
    }

    /// <summary>
    /// Shared by InitializeAsync and RetryAsync: runs one check inside the gate; check failures are
    /// published by CheckAndPublishAsync, and only a cancellation of this operation is handled
    /// here, while other exceptions such as ObjectDisposedException reach the caller.
    /// </summary>
    private async ValueTask RunCheckOperationAsync(CancellationToken cancellationToken)
    {
        using CancellationTokenSource linkedRequest = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
        await operationGate.WaitAsync(linkedRequest.Token).ConfigureAwait(false);
        CancellationTokenSource? operation = null;
        try
        {
            lock (sync)
            {
                ThrowIfDisposed();
                pauseRequested = false;
                operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
                activeOperation = operation;
            }
            _ = await CheckAndPublishAsync(operation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (operation?.IsCancellationRequested == true)
        {
            // A cancelled lifetime means disposal, which publishes nothing; otherwise the current
            // snapshot turns Offline with UPDATE_CHECK_CANCELLED.
            if (!lifetime.IsCancellationRequested)
            {
                Publish(Snapshot with
                {
                    Phase = LauncherPhase.Offline,
                    StatusTitle = "Updateprüfung abgebrochen",
                    StatusDetail = "Die Updateprüfung wurde beendet. Es wurde nichts installiert.",
                    ErrorCode = "UPDATE_CHECK_CANCELLED"
                });
            }
        }
        finally
        {
            lock (sync)
            {
                if (ReferenceEquals(activeOperation, operation))
                {
                    activeOperation = null;
                }
            }
            operation?.Dispose();
            operationGate.Release();
        }
    }

    /// <summary>
    /// Stores the result in lastCheck before publishing so a following update start reuses it;
    /// returns the check, or null after publishing Offline for a failure.
    /// </summary>
    private async Task<UpdateCheckResult?> CheckAndPublishAsync(CancellationToken cancellationToken)
    {
        try
        {
            UpdateCheckResult check = await updateService.CheckAsync(cancellationToken).ConfigureAwait(false);
            lock (sync)
            {
                lastCheck = check;
            }

            if (check.UpdateAvailable)
            {
                // Nothing is downloaded yet: progress and bytes completed are zero, BytesTotal is
                // the artifact length, and a null installed release shows as not installed.
                Publish(new LauncherUiSnapshot(
                    LauncherPhase.UpdateAvailable,
                    check.InstalledState.CurrentReleaseId ?? "Nicht installiert",
                    check.Catalog.Version,
                    "Update bereit",
                    "Das Update wird erst nach deiner Bestätigung geladen und aktiviert.",
                    0,
                    0,
                    check.Artifact.Length,
                    0,
                    null,
                    check.Catalog.ReleaseNotes));
                return check;
            }

            // True means this release's notes had not been shown: the first check after a release
            // shows the notes under "Das ist neu:", and later checks show the fixed already-shown
            // text instead.
            bool notesAreNew = await installationStore.MarkReleaseNotesShownAsync(check.Catalog.ReleaseId, cancellationToken).ConfigureAwait(false);
            Publish(ReadySnapshot(check, notesAreNew ? "Der Client ist aktuell. Das ist neu:" : "Der Client ist aktuell.", notesAreNew));
            return check;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a requested cancellation is rethrown, so callers can tell it apart from a failed
            // check, which (a timeout that surfaces as a cancellation too) is published as Offline
            // and yields null.
            throw;
        }
        catch (Exception exception)
        {
            // Keeps the installed version from the current snapshot and maps the exception to text
            // and code through Humanize and ErrorCode.
            Publish(new LauncherUiSnapshot(
                LauncherPhase.Offline,
                Snapshot.InstalledVersion,
                "Nicht verfügbar",
                "Update-Dienst nicht erreichbar",
                Humanize(exception),
                0,
                0,
                0,
                0,
                null,
                "Der vorhandene Client wird nicht stillschweigend verändert.",
                ErrorCode(exception)));
            return null;
        }
    }

    /// <summary>
    /// Installed and offered versions are both the catalog version, progress is 1 with both byte
    /// counts at the artifact length, and the remaining time is zero.
    /// </summary>
    private LauncherUiSnapshot ReadySnapshot(UpdateCheckResult check, string detail, bool showNotes = true) => new(
        LauncherPhase.Ready,
        check.Catalog.Version,
        check.Catalog.Version,
        "Spielbereit",
        detail,
        1,
        check.Artifact.Length,
        check.Artifact.Length,
        0,
        TimeSpan.Zero,
        showNotes ? check.Catalog.ReleaseNotes : "Für diesen Release wurden die Hinweise bereits angezeigt.");

    /// <summary>
    /// Folds one core status into the current snapshot; phases and fields without a value keep what
    /// the UI already shows.
    /// </summary>
    private void OnCoreStatusChanged(LauncherStatus status)
    {
        LauncherUiSnapshot current = Snapshot;
        // UpToDate shows as Ready, Extracting and Activating as Installing; other core phases
        // keep the current UI phase.
        LauncherPhase phase = status.Phase switch
        {
            MMO.Launcher.Core.LauncherPhase.Checking => LauncherPhase.Checking,
            MMO.Launcher.Core.LauncherPhase.UpdateAvailable => LauncherPhase.UpdateAvailable,
            MMO.Launcher.Core.LauncherPhase.Ready or MMO.Launcher.Core.LauncherPhase.UpToDate => LauncherPhase.Ready,
            MMO.Launcher.Core.LauncherPhase.Downloading => LauncherPhase.Downloading,
            MMO.Launcher.Core.LauncherPhase.Verifying => LauncherPhase.Verifying,
            MMO.Launcher.Core.LauncherPhase.Extracting or MMO.Launcher.Core.LauncherPhase.Activating => LauncherPhase.Installing,
            MMO.Launcher.Core.LauncherPhase.Failed => LauncherPhase.Failed,
            _ => current.Phase
        };
        DownloadProgress? download = status.Download;
        // Missing download data or a non-positive total keeps the previous fraction instead of
        // dividing by zero; for example 25,000,000 of 100,000,000 bytes gives 0.25.
        double fraction = download is null || download.TotalBytes <= 0
            ? current.ProgressFraction
            : (double)download.BytesReceived / download.TotalBytes;
        // The core message fills both title and detail; null versions and download fields fall
        // back to the current values.
        Publish(current with
        {
            Phase = phase,
            StatusTitle = status.Message,
            StatusDetail = status.Message,
            InstalledVersion = status.InstalledRelease ?? current.InstalledVersion,
            OfferedVersion = status.OfferedRelease ?? current.OfferedVersion,
            ProgressFraction = fraction,
            BytesCompleted = download?.BytesReceived ?? current.BytesCompleted,
            BytesTotal = download?.TotalBytes ?? current.BytesTotal,
            BytesPerSecond = download?.BytesPerSecond ?? current.BytesPerSecond,
            EstimatedRemaining = download?.EstimatedRemaining ?? current.EstimatedRemaining
        });
    }

    /// <summary>
    /// Keeps the versions, progress and notes of the current snapshot and changes only phase, texts
    /// and error code.
    /// </summary>
    private void PublishFailure(string title, Exception exception)
    {
        Publish(Snapshot with
        {
            Phase = LauncherPhase.Failed,
            StatusTitle = title,
            StatusDetail = Humanize(exception),
            ErrorCode = ErrorCode(exception)
        });
    }

    /// <summary>
    /// Replaces the snapshot under the lock and calls handlers outside it, on the publishing
    /// thread, so a handler can read Snapshot without deadlocking; after disposal it does nothing.
    /// </summary>
    private void Publish(LauncherUiSnapshot next)
    {
        EventHandler<LauncherUiSnapshot>? handler;
        lock (sync)
        {
            if (disposed)
            {
                return;
            }
            snapshot = next;
            handler = SnapshotChanged;
        }
        handler?.Invoke(this, next);
    }

    /// <summary>
    /// Accepts null, which covers Pause or Cancel while no operation runs.
    /// </summary>
    private static void Cancel(CancellationTokenSource? operation)
    {
        try
        {
            operation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The operation ended and disposed its source meanwhile; there is nothing left to cancel.
        }
    }

    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(ProductionLauncherUiAdapter));
        }
    }

    /// <summary>
    /// Maps catalog, network and storage failures to fixed German UI texts; storage errors append
    /// the exception message and any other exception shows its own message.
    /// </summary>
    private static string Humanize(Exception exception) => exception switch
    {
        CatalogException { Failure: CatalogFailure.Expired } =>
            "Die signierten Updateinformationen sind abgelaufen. Bitte erneut versuchen.",
        CatalogException { Failure: CatalogFailure.UnknownSigningKey or CatalogFailure.InvalidSignature } =>
            "Die Updateinformationen konnten nicht authentifiziert werden. Es wurde nichts installiert.",
        CatalogException { Failure: CatalogFailure.Rollback } =>
            "Der Server bot ältere Updateinformationen an. Der Launcher hat das Downgrade blockiert.",
        HttpRequestException =>
            "Die Verbindung zum Update-Server ist fehlgeschlagen. Bereits geladene Daten bleiben für Retry erhalten.",
        IOException =>
            "Das Update konnte nicht sicher auf dem Datenträger gespeichert werden: " + exception.Message,
        _ => exception.Message
    };

    /// <summary>
    /// UnknownSigningKey and InvalidSignature both fall through to CATALOG_UNTRUSTED, matching the shared
    /// message in Humanize.
    /// </summary>
    private static string ErrorCode(Exception exception) => exception switch
    {
        CatalogException { Failure: CatalogFailure.Expired } => "CATALOG_EXPIRED",
        CatalogException { Failure: CatalogFailure.Rollback } => "CATALOG_ROLLBACK_BLOCKED",
        CatalogException => "CATALOG_UNTRUSTED",
        HttpRequestException => "UPDATE_NETWORK_ERROR",
        IOException => "UPDATE_STORAGE_ERROR",
        _ => "UPDATER_FAILED"
    };
}
