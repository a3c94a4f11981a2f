/*
 * Decides whether a started game reached readiness by polling a signal file every 100 ms until a
 * timeout, the process exit or cancellation. Each poll parses the file and compares three string
 * properties with the challenge. A missing, half-written or differently shaped file counts as not
 * yet signalled.
 */
using System.Diagnostics;
using System.Text.Json;

namespace MMO.Launcher.Core;

public sealed record GameReadinessChallenge(string SignalPath, string Nonce, string SlotId, string TreeHash);

/// <summary>
/// Healthy when the client writes {"nonce","slotId","treeHash"} with the expected values to the
/// signal path while it still runs; unhealthy when it exits first or the timeout passes.
/// </summary>
public sealed class LocalReadinessHealthProbe : IGameStartHealthProbe
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    public async Task<bool> WaitForHealthyAsync(
        Process process,
        GameReadinessChallenge challenge,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        Stopwatch elapsed = Stopwatch.StartNew();
        while (elapsed.Elapsed < timeout && !process.HasExited)
        {
            if (HasSignalled(challenge))
            {
                // The process is checked again because it may have exited between the loop
                // condition and the read.
                return !process.HasExited;
            }
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
        return false;
    }

    private static bool HasSignalled(GameReadinessChallenge challenge)
    {
        try
        {
            using JsonDocument signal = JsonDocument.Parse(File.ReadAllBytes(challenge.SignalPath));
            JsonElement root = signal.RootElement;
            return root.GetProperty("nonce").GetString() == challenge.Nonce &&
                root.GetProperty("slotId").GetString() == challenge.SlotId &&
                root.GetProperty("treeHash").GetString() == challenge.TreeHash;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            // A missing property throws KeyNotFoundException, and a non-object root or non-string
            // value throws InvalidOperationException. Both count as no signal yet.
            return false;
        }
    }
}
