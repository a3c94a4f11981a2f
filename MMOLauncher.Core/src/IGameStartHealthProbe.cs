/*
 * Awaits, within a timeout, a started game process meeting a readiness challenge; true means
 * healthy.
 */
using System.Diagnostics;

namespace MMO.Launcher.Core;

public interface IGameStartHealthProbe
{
    Task<bool> WaitForHealthyAsync(
        Process process,
        GameReadinessChallenge challenge,
        TimeSpan timeout,
        CancellationToken cancellationToken);
}
