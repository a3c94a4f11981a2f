/*
 * Contract between the launcher UI and the update logic: the UI reads Snapshot, subscribes to
 * SnapshotChanged, and issues cancellable async commands, and disposal is asynchronous.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MMO.Launcher;

public interface ILauncherUiAdapter : IAsyncDisposable
{
    LauncherUiSnapshot Snapshot { get; }

    /// <summary>
    /// Handlers receive the new LauncherUiSnapshot directly as the event argument.
    /// </summary>
    event EventHandler<LauncherUiSnapshot>? SnapshotChanged;

    ValueTask InitializeAsync(CancellationToken cancellationToken);

    ValueTask StartOrResumeUpdateAsync(CancellationToken cancellationToken);

    ValueTask PauseUpdateAsync(CancellationToken cancellationToken);

    ValueTask CancelUpdateAsync(CancellationToken cancellationToken);

    ValueTask RetryAsync(CancellationToken cancellationToken);

    ValueTask LaunchGameAsync(CancellationToken cancellationToken);
}
