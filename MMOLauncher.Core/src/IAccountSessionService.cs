/*
 * Defines the account session contract: a current snapshot, an event carrying each changed
 * snapshot, and asynchronous initialise, sign-in and sign-out operations.
 */
namespace MMO.Launcher.Core;

public enum AccountSessionPhase
{
    Unavailable,
    SignedOut,
    BrowserSignInPending,
    SignedIn,
    Failed
}

public interface IAccountSessionService : IAsyncDisposable
{
    AccountSessionSnapshot Snapshot { get; }
    event EventHandler<AccountSessionSnapshot>? SnapshotChanged;

    ValueTask InitializeAsync(CancellationToken cancellationToken);
    ValueTask BeginSignInAsync(CancellationToken cancellationToken);
    ValueTask SignOutAsync(CancellationToken cancellationToken);
}
