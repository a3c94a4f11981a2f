/*
 * Maps catalog signing key ids to public key PEM text for lookup during catalog verification.
 * CreateProduction recomputes the SHA-256 of the built-in production key's SubjectPublicKeyInfo
 * and refuses to build a store if it differs; otherwise it adds that key to any caller-supplied
 * keys.
 */
using System.Security.Cryptography;

namespace MMO.Launcher.Core;

/// <summary>
/// Key id → public key PEM. The production key is trusted only while its SubjectPublicKeyInfo hashes
/// to ProductionCatalogTrust.ActivePublicKeySpkiSha256.
/// </summary>
public sealed class CatalogTrustStore : ICatalogTrustStore
{
    private readonly Dictionary<string, string> keys;

    public CatalogTrustStore(IReadOnlyDictionary<string, string> keys)
    {
        // The entries are copied with ordinal comparison, so key ids match exactly and later
        // changes to the caller's dictionary have no effect.
        this.keys = new Dictionary<string, string>(keys, StringComparer.Ordinal);
    }

    public static CatalogTrustStore CreateProduction(IReadOnlyDictionary<string, string>? additionalKeys = null)
    {
        using RSA key = RSA.Create();
        key.ImportFromPem(ProductionCatalogTrust.ActivePublicKeyPem);
        string actual = Convert.ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
        if (actual != ProductionCatalogTrust.ActivePublicKeySpkiSha256)
        {
            throw new CryptographicException("The production catalog key has an unexpected identity.");
        }
        // The production entry is assigned after the copy, so an additional key under the same id
        // is replaced by the production key.
        var keys = new Dictionary<string, string>(additionalKeys ?? new Dictionary<string, string>(), StringComparer.Ordinal)
        {
            [ProductionCatalogTrust.ActiveKeyId] = ProductionCatalogTrust.ActivePublicKeyPem
        };
        return new CatalogTrustStore(keys);
    }

    public bool TryGetPublicKeyPem(string keyId, out string publicKeyPem) =>
        keys.TryGetValue(keyId, out publicKeyPem!);
}
