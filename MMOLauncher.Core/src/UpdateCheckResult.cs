/*
 * Immutable outcome of an update check: catalog, artifact, installed state, availability flag,
 * catalog hash and verification time.
 */
namespace MMO.Launcher.Core;

public sealed record UpdateCheckResult(
    UpdateCatalog Catalog,
    UpdateArtifact Artifact,
    InstallationState InstalledState,
    bool UpdateAvailable,
    string CatalogSha256,
    DateTimeOffset VerifiedAtUtc);
