/*
 * Sets size, count, time and scheme limits for a release catalog, names the ways catalog checking
 * can fail, and gives an exception that carries one such failure, plus a public-key lookup by key
 * id.
 */
namespace MMO.Launcher.Core;

public sealed record CatalogValidationPolicy
{
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes.
    /// </summary>
    public const int DefaultMaximumCatalogBytes = 1024 * 1024;

    public int MaximumCatalogBytes { get; init; } = DefaultMaximumCatalogBytes;
    public int MaximumArtifacts { get; init; } = 8;
    public int MaximumReleaseNotesCharacters { get; init; } = 64 * 1024;
    public TimeSpan MaximumFutureLifetime { get; init; } = TimeSpan.FromDays(30);
    public TimeSpan AllowedClockSkew { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Defaults to false, as any unset bool does.
    /// </summary>
    public bool AllowLoopbackHttp { get; init; }
}

public sealed class CatalogException : Exception
{
    public CatalogException(CatalogFailure failure, string message)
        : base(message)
    {
        Failure = failure;
    }

    public CatalogException(CatalogFailure failure, string message, Exception innerException)
        : base(message, innerException)
    {
        Failure = failure;
    }

    /// <summary>
    /// Set by both constructors, so a caught exception always names one failure kind.
    /// </summary>
    public CatalogFailure Failure { get; }
}

public enum CatalogFailure
{
    Malformed,
    UnsupportedSchema,
    UnknownSigningKey,
    InvalidSignature,
    NotYetValid,
    Expired,
    Rollback,
    UnsafeValue,
    LauncherTooOld
}

public interface ICatalogTrustStore
{
    bool TryGetPublicKeyPem(string keyId, out string publicKeyPem);
}
