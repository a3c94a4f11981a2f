/*
 * Serializes a value to JSON and replaces a file with it through INativeDurableFileSystem,
 * reporting named checkpoints to an optional observer between steps. Write creates a uniquely
 * named hidden temporary file next to the target, flushes it and renames it over the target. It
 * then flushes the folder, reopens the target and compares its identity and bytes with what was
 * written. Delete removes a file and flushes its folder, and does nothing when the file is
 * missing. The shared JsonOptions are also used to read these files back.
 */
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace MMO.Launcher.Core;

sealed record DurableAtomicJsonCheckpointContext(DurableAtomicJsonCheckpoint Checkpoint, string TargetPath);

/// <summary>
/// Replaces a JSON file so that a reader sees the old or the new content, never a torn one: new
/// temporary file, flush, rename over the target, flush the folder, read back.
/// </summary>
sealed class DurableAtomicJsonWriter
{
    /// <summary>
    /// Web defaults give camelCase names. Because nullable annotations and required constructor
    /// parameters are respected, a null or absent value for a non-nullable or required member makes
    /// deserialization throw.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    private readonly INativeDurableFileSystem fileSystem;
    private readonly IDurableAtomicJsonObserver? observer;

    public DurableAtomicJsonWriter(INativeDurableFileSystem fileSystem, IDurableAtomicJsonObserver? observer = null)
    {
        this.fileSystem = fileSystem;
        this.observer = observer;
    }

    public static INativeDurableFileSystem CreateFileSystem() => OperatingSystem.IsLinux()
        ? new LinuxDurableFileSystem()
        : throw new PlatformNotSupportedException("Durable state writes are implemented for Linux only.");

    public void Write<T>(string path, T value)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        string directory = Path.GetDirectoryName(path)!;
        string name = Path.GetFileName(path);
        // The leading dot and a random GUID keep the temporary name hidden and distinct.
        // CreateNewFile fails rather than reuse a file that already has the name.
        string temporaryName = $".{name}.{Guid.NewGuid():N}.tmp";
        using SafeFileHandle parent = fileSystem.OpenDirectory(directory);
        using (SafeFileHandle temporary = fileSystem.CreateNewFile(parent, directory, temporaryName))
        {
            RandomAccess.Write(temporary, bytes, 0);
            fileSystem.FlushFile(temporary);
            // The identity is captured before the rename. The read-back below compares against it,
            // so a different file under the target name is detected.
            DurableFileIdentity identity = fileSystem.GetIdentity(temporary);
            Notify(DurableAtomicJsonCheckpoint.AfterTemporaryFlush, path);
            Notify(DurableAtomicJsonCheckpoint.BeforeRename, path);
            fileSystem.Replace(parent, directory, temporary, temporaryName, name);
            Notify(DurableAtomicJsonCheckpoint.AfterRename, path);
            Notify(DurableAtomicJsonCheckpoint.BeforeNamespaceFlush, path);
            // Flushing the folder makes the rename itself durable, not only the file contents.
            fileSystem.FlushDirectory(parent);
            Notify(DurableAtomicJsonCheckpoint.AfterNamespaceFlush, path);

            using SafeFileHandle written = fileSystem.TryOpenFile(parent, directory, name, DurableFileOpenMode.ReadOnly)
                ?? throw new IOException($"{path} is missing after its rename.");
            // The buffer is sized from the file's current length. A longer file makes Read return
            // more than bytes.Length and a shorter one fewer, so either fails the check.
            byte[] readBack = new byte[RandomAccess.GetLength(written)];
            if (fileSystem.GetIdentity(written) != identity ||
                RandomAccess.Read(written, readBack, 0) != bytes.Length ||
                !readBack.AsSpan().SequenceEqual(bytes))
            {
                throw new IOException($"{path} does not read back as written.");
            }
        }
        Notify(DurableAtomicJsonCheckpoint.AfterReadBack, path);
    }

    public void Delete(string path)
    {
        string directory = Path.GetDirectoryName(path)!;
        string name = Path.GetFileName(path);
        using SafeFileHandle parent = fileSystem.OpenDirectory(directory);
        using SafeFileHandle? file = fileSystem.TryOpenFile(parent, directory, name, DurableFileOpenMode.Delete);
        if (file is null)
        {
            return;
        }
        Notify(DurableAtomicJsonCheckpoint.BeforeDelete, path);
        fileSystem.Delete(parent, directory, file, name);
        Notify(DurableAtomicJsonCheckpoint.AfterDelete, path);
        fileSystem.FlushDirectory(parent);
        Notify(DurableAtomicJsonCheckpoint.AfterDeleteNamespaceFlush, path);
    }

    private void Notify(DurableAtomicJsonCheckpoint checkpoint, string path) =>
        observer?.OnCheckpoint(new DurableAtomicJsonCheckpointContext(checkpoint, path));
}
