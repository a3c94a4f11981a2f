/*
 * An adapter that is permanently offline: its snapshot never changes, and every operation
 * completes at once without doing anything.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MMO.Launcher;

/// <summary>
/// Adapter for the window's parameterless constructor: always offline, and every operation
/// changes nothing.
/// </summary>
public sealed class DisconnectedLauncherUiAdapter : ILauncherUiAdapter
{
    public LauncherUiSnapshot Snapshot { get; } = LauncherUiSnapshot.Offline("Der Launcher ist mit keinem Update-Dienst verbunden.");

    /// <summary>
    /// The empty add and remove accessors drop every handler, so subscribers are never called and
    /// nothing is held.
    /// </summary>
    public event EventHandler<LauncherUiSnapshot>? SnapshotChanged
    {
        add { }
        remove { }
    }

    public ValueTask InitializeAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;

    public ValueTask StartOrResumeUpdateAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;

    public ValueTask PauseUpdateAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;

    public ValueTask CancelUpdateAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;

    public ValueTask RetryAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;

    public ValueTask LaunchGameAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
