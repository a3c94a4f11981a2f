/*
 * Streams a gzip-compressed tar file entry by entry into a slot folder. Each accepted entry is
 * counted against the policy limit and resolved to a full path. It is rejected unless it stays
 * inside the slot, then created as a folder or written as a new file. Outside Windows it is also
 * given the entry's Unix mode. Links and other entry types are skipped without counting.
 */
using System.Formats.Tar;
using System.IO.Compression;

namespace MMO.Launcher.Core;

/// <summary>
/// Extracts a client .tar.gz into a slot: directories and regular files only, Unix modes kept, no
/// entry outside the slot, at most MaximumFiles entries.
/// </summary>
static class ClientArchive
{
    public static async Task ExtractAsync(string archivePath, string slotRoot, ArchiveExtractionPolicy policy, CancellationToken cancellationToken)
    {
        // The trailing separator makes the prefix test exact: with root /x/slots/A/, an entry
        // resolving to /x/slots/AB/f fails even though its text starts with /x/slots/A.
        string root = Path.GetFullPath(slotRoot) + Path.DirectorySeparatorChar;
        await using FileStream file = File.OpenRead(archivePath);
        await using GZipStream unzipped = new(file, CompressionMode.Decompress);
        await using TarReader reader = new(unzipped);
        int entries = 0;
        while (await reader.GetNextEntryAsync(copyData: false, cancellationToken).ConfigureAwait(false) is { } entry)
        {
            bool isDirectory = entry.EntryType == TarEntryType.Directory;
            if (!isDirectory && entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile))
            {
                continue;
            }
            if (++entries > policy.MaximumFiles)
            {
                throw new InvalidDataException("Das Paket enthält zu viele Dateien.");
            }
            // An entry '../B/f' resolves outside the slot and throws. The entry '.' resolves to
            // the slot itself and passes, because the separator is appended before comparing.
            string target = Path.GetFullPath(Path.Combine(root, entry.Name));
            if (Path.IsPathRooted(entry.Name) || !(target + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"Der Paketeintrag '{entry.Name}' liegt außerhalb des Client-Ordners.");
            }
            if (isDirectory)
            {
                Directory.CreateDirectory(target);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // CreateNew makes a repeated file name in the archive throw instead of
                // overwriting. This relies on the slot being emptied before extraction.
                await using FileStream output = new(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, policy.BufferBytes);
                if (entry.DataStream is not null)
                {
                    await entry.DataStream.CopyToAsync(output, policy.BufferBytes, cancellationToken).ConfigureAwait(false);
                }
            }
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(target, entry.Mode);
            }
        }
    }
}
