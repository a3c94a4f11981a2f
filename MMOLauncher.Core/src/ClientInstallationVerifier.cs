using System.Security.Cryptography;
using System.Text;

namespace MMO.Launcher.Core;

/// <summary>
/// Tree hash of a client folder: for every regular file, ordered by its '/'-separated relative path
/// (ordinal), the UTF-8 line "path\nlength\nsha256\n"; the SHA-256 of all those lines, lowercase hex.
/// </summary>
public sealed class ClientInstallationVerifier
{
    public async Task<string> ComputeTreeHashAsync(string root, CancellationToken cancellationToken = default)
    {
        var files = Directory
            .EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint })
            .Select(path => (Path: path, Relative: Path.GetRelativePath(root, path).Replace('\\', '/')))
            .OrderBy(file => file.Relative, StringComparer.Ordinal);
        using IncrementalHash tree = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var file in files)
        {
            await using FileStream stream = File.OpenRead(file.Path);
            byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            tree.AppendData(Encoding.UTF8.GetBytes($"{file.Relative}\n{stream.Length}\n{Convert.ToHexStringLower(hash)}\n"));
        }
        return Convert.ToHexStringLower(tree.GetHashAndReset());
    }

    /// <summary>
    /// True while the slot's executable exists and its files still hash to the manifest's tree hash.
    /// </summary>
    public async Task<bool> VerifyAsync(ActivatedClientSlot slot, CancellationToken cancellationToken = default) =>
        File.Exists(slot.ExecutablePath) &&
        await ComputeTreeHashAsync(slot.SlotRoot, cancellationToken).ConfigureAwait(false) == slot.TreeHash;
}
