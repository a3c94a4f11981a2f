namespace MMO.Launcher.Core;

/// <summary>
/// Timeout policy for launcher metadata fetches.
/// </summary>
public sealed record MetadataDownloadPolicy
{
    /// <summary>
    /// HeaderTimeout and StallTimeout default to 15 seconds each, and TotalTimeout defaults to 45,
    /// so one fetch gets several stall windows before the overall limit ends it.
    /// </summary>
    public TimeSpan HeaderTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan TotalTimeout { get; init; } = TimeSpan.FromSeconds(45);
}
