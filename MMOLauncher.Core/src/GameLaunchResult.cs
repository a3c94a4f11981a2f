namespace MMO.Launcher.Core;

/// <summary>
/// Outcome of a guarded start; Message is shown to the user as it is.
/// </summary>
public sealed record GameLaunchResult(bool Healthy, string Message);
