/*
 * Verify turns raw envelope bytes into a trusted UpdateCatalog in a fixed order. First it caps the
 * size, parses the envelope and decodes base64. Then it finds the key by id, checks the RSA-PSS
 * signature and hashes the signed bytes. Only after that does it parse the payload and check the
 * schema, the validity window, rollback, value bounds and the minimum launcher version. Each
 * failure becomes a CatalogException carrying a CatalogFailure kind. The records are the JSON
 * shapes of the catalog, its artifacts and download progress.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace MMO.Launcher.Core;

/// <summary>
/// The signed catalog's payload (camelCase JSON); every field is required.
/// </summary>
public sealed record UpdateCatalog(
    int SchemaVersion,
    long MetadataVersion,
    string ReleaseId,
    string Version,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresUtc,
    string MinimumLauncherVersion,
    string ReleaseNotes,
    IReadOnlyList<UpdateArtifact> Artifacts);

/// <summary>
/// A client build as a .tar.gz; Executable is relative to the slot it is extracted into.
/// </summary>
public sealed record UpdateArtifact(
    string Platform,
    string Url,
    long Length,
    string Sha256,
    string TreeHash,
    string Executable);

/// <summary>
/// EstimatedRemaining is nullable, so a progress report can carry no time estimate.
/// </summary>
public sealed record DownloadProgress(
    long BytesReceived,
    long TotalBytes,
    double BytesPerSecond,
    TimeSpan? EstimatedRemaining);

/// <summary>
/// Payload and Signature are base64 text, and the signature covers the decoded payload bytes, not
/// the envelope JSON.
/// </summary>
sealed record SignedCatalogEnvelope(string KeyId, string Payload, string Signature);

/// <summary>
/// Verifies the envelope's RSA-PSS signature and validates the payload under CatalogValidationPolicy.
/// </summary>
static class SignedCatalog
{
    /// <summary>
    /// Any OS that is neither Windows nor macOS counts as "linux". The lowercased architecture name
    /// is appended, so an X64 process on Windows gives "win-x64" and an Arm64 process on Linux
    /// gives "linux-arm64".
    /// </summary>
    public static string CurrentPlatform =>
        (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-" +
        RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    public static UpdateCatalog Verify(
        byte[] envelopeBytes,
        ICatalogTrustStore trustStore,
        CatalogValidationPolicy policy,
        InstallationState state,
        Version launcherVersion,
        DateTimeOffset now,
        out string catalogSha256)
    {
        // The size is checked before any parsing, so oversized input is never deserialised.
        if (envelopeBytes.Length > policy.MaximumCatalogBytes)
        {
            throw new CatalogException(CatalogFailure.Malformed, "Der Updatekatalog ist größer als erlaubt.");
        }
        SignedCatalogEnvelope envelope = Parse<SignedCatalogEnvelope>(envelopeBytes);
        byte[] payload, signature;
        try
        {
            // A FormatException from either string is reported as Malformed rather than escaping
            // as a raw exception.
            payload = Convert.FromBase64String(envelope.Payload);
            signature = Convert.FromBase64String(envelope.Signature);
        }
        catch (FormatException exception)
        {
            throw new CatalogException(CatalogFailure.Malformed, "Der Updatekatalog ist nicht lesbar.", exception);
        }
        // The key is chosen by the envelope's own KeyId, and an id the trust store does not know
        // fails before any cryptography runs.
        if (!trustStore.TryGetPublicKeyPem(envelope.KeyId, out string publicKeyPem))
        {
            throw new CatalogException(CatalogFailure.UnknownSigningKey, $"Dem Signaturschlüssel '{envelope.KeyId}' wird nicht vertraut.");
        }
        using (RSA key = RSA.Create())
        {
            key.ImportFromPem(publicKeyPem);
            // The signature is checked over the exact payload bytes before they are parsed, so
            // unverified JSON never becomes a catalog.
            if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            {
                throw new CatalogException(CatalogFailure.InvalidSignature, "Die Signatur des Updatekatalogs ist ungültig.");
            }
        }
        // The digest of the signed bytes is what the rollback check below compares with the stored
        // hash.
        catalogSha256 = Convert.ToHexStringLower(SHA256.HashData(payload));
        UpdateCatalog catalog = Parse<UpdateCatalog>(payload);

        if (catalog.SchemaVersion != 1)
        {
            throw new CatalogException(CatalogFailure.UnsupportedSchema, $"Katalogschema {catalog.SchemaVersion} wird nicht unterstützt.");
        }
        // Both window edges allow for skew. For example, with a skew of five minutes and now at
        // 10:00, a NotBeforeUtc of 10:04 passes, and one of 10:06 fails.
        if (catalog.NotBeforeUtc > now + policy.AllowedClockSkew)
        {
            throw new CatalogException(CatalogFailure.NotYetValid, "Der Updatekatalog ist noch nicht gültig.");
        }
        if (catalog.ExpiresUtc < now - policy.AllowedClockSkew)
        {
            throw new CatalogException(CatalogFailure.Expired, "Der Updatekatalog ist abgelaufen.");
        }
        // A lower MetadataVersion is always refused. An equal one passes only when no hash is
        // stored or the hashes match. With state 7 and hash H, catalog 7 with hash H passes, 7
        // with another hash fails, and 8 passes.
        if (catalog.MetadataVersion < state.HighestMetadataVersion ||
            (catalog.MetadataVersion == state.HighestMetadataVersion && state.HighestMetadataSha256 is not null &&
             state.HighestMetadataSha256 != catalogSha256))
        {
            throw new CatalogException(CatalogFailure.Rollback, $"Katalogversion {catalog.MetadataVersion} ist älter als eine bereits gesehene.");
        }
        // All these checks collapse into UnsafeValue. TryParse comes last, so
        // minimumLauncherVersion is only read below when every earlier check passed. The lifetime
        // cap is measured from now, not from NotBeforeUtc.
        if (catalog.Artifacts.Count == 0 || catalog.Artifacts.Count > policy.MaximumArtifacts ||
            catalog.ReleaseNotes.Length > policy.MaximumReleaseNotesCharacters ||
            catalog.ExpiresUtc - now > policy.MaximumFutureLifetime ||
            !catalog.Artifacts.All(artifact => IsSafe(artifact, policy)) ||
            !System.Version.TryParse(catalog.MinimumLauncherVersion, out Version? minimumLauncherVersion))
        {
            throw new CatalogException(CatalogFailure.UnsafeValue, "Der Updatekatalog enthält einen unsicheren Wert.");
        }
        // Version compares part by part, and a missing part counts below 0, so a minimum of 1.0.0
        // is newer than a launcher version of 1.0.
        if (minimumLauncherVersion > launcherVersion)
        {
            throw new CatalogException(CatalogFailure.LauncherTooOld, $"Dieser Release braucht Launcher {minimumLauncherVersion} oder neuer.");
        }
        return catalog;
    }

    /// <summary>
    /// A JSON literal null is turned into a JsonException, so it too ends as Malformed.
    /// </summary>
    private static T Parse<T>(byte[] json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, DurableAtomicJsonWriter.JsonOptions) ?? throw new JsonException("null");
        }
        catch (JsonException exception)
        {
            throw new CatalogException(CatalogFailure.Malformed, "Der Updatekatalog ist nicht wohlgeformt.", exception);
        }
    }

    /// <summary>
    /// An artifact URL must be absolute HTTPS; plain HTTP passes only on loopback when the policy
    /// allows it. Executable must be non-empty, not rooted, and free of ".." segments under either
    /// separator. So "bin/start.sh" passes and "bin/../../x" fails.
    /// </summary>
    private static bool IsSafe(UpdateArtifact artifact, CatalogValidationPolicy policy) =>
        artifact.Platform.Length > 0 &&
        Uri.TryCreate(artifact.Url, UriKind.Absolute, out Uri? url) &&
        (url.Scheme == Uri.UriSchemeHttps || (url.Scheme == Uri.UriSchemeHttp && url.IsLoopback && policy.AllowLoopbackHttp)) &&
        artifact.Length > 0 &&
        IsSha256Hex(artifact.Sha256) && IsSha256Hex(artifact.TreeHash) &&
        artifact.Executable.Length > 0 && !Path.IsPathRooted(artifact.Executable) &&
        !artifact.Executable.Split('/', '\\').Contains("..");

    /// <summary>
    /// Only lowercase hex is accepted, so an uppercase digest is refused even when its value is
    /// correct.
    /// </summary>
    private static bool IsSha256Hex(string value) => value.Length == 64 && value.All(char.IsAsciiHexDigitLower);
}
