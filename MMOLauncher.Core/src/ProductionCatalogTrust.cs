/*
 * Holds one built-in catalog key as three constants: its id, a hex digest string and the PEM text.
 */
namespace MMO.Launcher.Core;

/// <summary>
/// Production release-catalog public key.
/// </summary>
public static class ProductionCatalogTrust
{
    public const string ActiveKeyId = "release-2026-a";
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest written as hex.
    /// </summary>
    public const string ActivePublicKeySpkiSha256 =
        "fa4338be6a78a829bb8feaa62d47acee3bce483c7e82c8082dade9f56be0d4a6";

    /// <summary>
    /// The PEM lines are joined with newline characters, with none after the END line; the BEGIN
    /// PUBLIC KEY label marks a SubjectPublicKeyInfo encoding.
    /// </summary>
    public const string ActivePublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAvS7/WlRaxQWHyD5FYHps\n" +
        "p7kc+qKrjs8pdn7U2sWkJgOj2SiKKSXQl6sjokGkQXzh8FauW6fVG6FN6L2jIKOX\n" +
        "mVeNTZ6sq5VuOhSwv90VaPplgxNl6EvZXnm/nkvZn9+M7D5QusR2JcE3Cwgh0TjI\n" +
        "qqVQBoTJVe5pWloFvOrd958wAu5AmSxwue90BgKN20axsniPbG58AN+BqHX7GygA\n" +
        "yFHksywp7Uxh04gdc8fCzYad+rzSPsxBAulcectSmU6utmM1pq3w45Q92eD8pvel\n" +
        "EJhVI6exbS/RJ6XwqtEBpv8VsyFKr0aOFX3Fis7x6BLe2Ys3Xz0M7nqb2wf6GJ1t\n" +
        "z8SaRRsDQnf46gcGFmw+Rrp7JW3i7SrpGhBOmLoLIHLcMPDqMHN1jzO9WxeK08pF\n" +
        "vngnFgYaa+KvXHJeNhkMXWhT18tezRSXg3Vmx7HIGZipnMwXQK5/LukXWdagDZQE\n" +
        "hNQZI28g51CZSYwvgUOEhgmbIKRHs+J20qD3L7oOmFU1AgMBAAE=\n" +
        "-----END PUBLIC KEY-----";
}
