/*
 * Record of archive-extraction settings with init-only defaults: 100,000 files and a 131,072-byte
 * (128 KiB) buffer.
 */
namespace MMO.Launcher.Core;

public sealed record class ArchiveExtractionPolicy
{
    public int MaximumFiles { get; init; } = 100_000;
    public int BufferBytes { get; init; } = 128 * 1024;
}
