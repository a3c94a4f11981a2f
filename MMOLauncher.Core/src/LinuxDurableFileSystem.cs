/*
 * Implements the durable file operations on Linux by calling libc directly. Names are resolved
 * relative to an already opened directory descriptor, so the temporary file, rename and read-back
 * all act in the same folder. Each negative result becomes an IOException carrying errno and its
 * message. The exception is TryOpenFile, which returns null for a missing file. File identity is
 * read from fstat as device, inode and type.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MMO.Launcher.Core;

/// <summary>
/// Device and inode stay the same across a rename, so equal identities show that the name now
/// refers to the file that was written.
/// </summary>
readonly record struct DurableFileIdentity(ulong Device, ulong Inode, DurableFileKind Kind);

/// <summary>
/// INativeDurableFileSystem through libc: each file operation is relative to an open directory
/// descriptor (openat, renameat, unlinkat), and fsync flushes files and folders alike.
/// </summary>
sealed class LinuxDurableFileSystem : INativeDurableFileSystem
{
    /// <summary>
    /// CloseOnExec stops programs started through exec from inheriting these descriptors.
    /// </summary>
    private const int OpenReadOnly = 0, OpenWriteOnly = 1, OpenCreate = 0x40, OpenExclusive = 0x80, OpenCloseOnExec = 0x80000;
    private const int NoSuchFile = 2;

    public SafeFileHandle OpenDirectory(string fullPath) =>
        new(Check(open(fullPath, OpenReadOnly | OpenCloseOnExec, 0), "open", fullPath), ownsHandle: true);

    public SafeFileHandle? TryOpenFile(SafeFileHandle parentHandle, string parentPath, string fileName, DurableFileOpenMode mode)
    {
        // Only a missing file (ENOENT) yields null. Any other failure, such as a permission error,
        // throws through Check.
        int descriptor = openat(Descriptor(parentHandle), fileName, OpenReadOnly | OpenCloseOnExec, 0);
        if (descriptor < 0 && Marshal.GetLastPInvokeError() == NoSuchFile)
        {
            return null;
        }
        return new(Check(descriptor, "openat", Path.Combine(parentPath, fileName)), ownsHandle: true);
    }

    /// <summary>
    /// Exclusive create fails if the name already exists. The new file gets mode 0600, read and
    /// write for the owner only.
    /// </summary>
    public SafeFileHandle CreateNewFile(SafeFileHandle parentHandle, string parentPath, string fileName) =>
        new(Check(openat(Descriptor(parentHandle), fileName, OpenWriteOnly | OpenCreate | OpenExclusive | OpenCloseOnExec, 0b110_000_000),
            "openat", Path.Combine(parentPath, fileName)), ownsHandle: true);

    public DurableFileIdentity GetIdentity(SafeFileHandle handle)
    {
        byte[] status = new byte[256];
        Check(fstat(Descriptor(handle), status), "fstat", "handle");
        // st_dev and st_ino lead struct stat on both; st_mode follows st_nlink (8 bytes) on x64 only.
        int modeOffset = RuntimeInformation.ProcessArchitecture == Architecture.X64 ? 24 : 16;
        // The mask keeps the file-type bits of st_mode. 0x8000 and 0x4000 are the POSIX
        // regular-file and directory types.
        uint type = BinaryPrimitives.ReadUInt32LittleEndian(status.AsSpan(modeOffset)) & 0xF000;
        return new(
            BinaryPrimitives.ReadUInt64LittleEndian(status),
            BinaryPrimitives.ReadUInt64LittleEndian(status.AsSpan(8)),
            type switch { 0x8000 => DurableFileKind.RegularFile, 0x4000 => DurableFileKind.Directory, _ => DurableFileKind.Unknown });
    }

    public void FlushFile(SafeFileHandle handle) => Check(fsync(Descriptor(handle)), "fsync", "file");

    /// <summary>
    /// fsync on a directory descriptor flushes its entries, which makes completed renames and
    /// unlinks durable.
    /// </summary>
    public void FlushDirectory(SafeFileHandle handle) => Check(fsync(Descriptor(handle)), "fsync", "directory");

    /// <summary>
    /// renameat within one folder replaces an existing target atomically, so readers see either the
    /// old file or the new one.
    /// </summary>
    public void Replace(SafeFileHandle parentHandle, string parentPath, SafeFileHandle sourceHandle, string sourceName, string targetName) =>
        Check(renameat(Descriptor(parentHandle), sourceName, Descriptor(parentHandle), targetName), "renameat", Path.Combine(parentPath, targetName));

    /// <summary>
    /// Flags 0 makes unlinkat remove a file name, not a directory.
    /// </summary>
    public void Delete(SafeFileHandle parentHandle, string parentPath, SafeFileHandle fileHandle, string fileName) =>
        Check(unlinkat(Descriptor(parentHandle), fileName, 0), "unlinkat", Path.Combine(parentPath, fileName));

    private static int Descriptor(SafeFileHandle handle) => (int)handle.DangerousGetHandle();

    private static int Check(int result, string operation, string path)
    {
        if (result < 0)
        {
            // SetLastError on every import is what lets this return the errno of the failed call.
            int error = Marshal.GetLastPInvokeError();
            throw new IOException($"{operation} failed for {path}: {Marshal.GetPInvokeErrorMessage(error)}", error);
        }
        return result;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, int mode);

    [DllImport("libc", SetLastError = true)]
    private static extern int openat(int directory, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, int mode);

    [DllImport("libc", SetLastError = true)]
    private static extern int fsync(int descriptor);

    [DllImport("libc", SetLastError = true)]
    private static extern int fstat(int descriptor, byte[] status);

    [DllImport("libc", SetLastError = true)]
    private static extern int renameat(int oldDirectory, [MarshalAs(UnmanagedType.LPUTF8Str)] string oldName,
        int newDirectory, [MarshalAs(UnmanagedType.LPUTF8Str)] string newName);

    [DllImport("libc", SetLastError = true)]
    private static extern int unlinkat(int directory, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int flags);
}
