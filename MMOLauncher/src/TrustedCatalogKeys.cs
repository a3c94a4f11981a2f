/*
 * Pairs a key identifier with a PEM public key as internal compile-time constants.
 */
namespace MMO.Launcher;

internal static class TrustedCatalogKeys
{
    internal const string ActiveKeyId = "release-2026-a";

    /// <summary>
    /// The raw string literal keeps every PEM line and marker verbatim, and because the closing
    /// quotes sit on their own line, no trailing newline is added.
    /// </summary>
    internal const string ActivePublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAvS7/WlRaxQWHyD5FYHps
p7kc+qKrjs8pdn7U2sWkJgOj2SiKKSXQl6sjokGkQXzh8FauW6fVG6FN6L2jIKOX
mVeNTZ6sq5VuOhSwv90VaPplgxNl6EvZXnm/nkvZn9+M7D5QusR2JcE3Cwgh0TjI
qqVQBoTJVe5pWloFvOrd958wAu5AmSxwue90BgKN20axsniPbG58AN+BqHX7GygA
yFHksywp7Uxh04gdc8fCzYad+rzSPsxBAulcectSmU6utmM1pq3w45Q92eD8pvel
EJhVI6exbS/RJ6XwqtEBpv8VsyFKr0aOFX3Fis7x6BLe2Ys3Xz0M7nqb2wf6GJ1t
z8SaRRsDQnf46gcGFmw+Rrp7JW3i7SrpGhBOmLoLIHLcMPDqMHN1jzO9WxeK08pF
vngnFgYaa+KvXHJeNhkMXWhT18tezRSXg3Vmx7HIGZipnMwXQK5/LukXWdagDZQE
hNQZI28g51CZSYwvgUOEhgmbIKRHs+J20qD3L7oOmFU1AgMBAAE=
-----END PUBLIC KEY-----
""";
}
