/*
 * Declares native file operations that act on names relative to an open parent directory handle,
 * with separate flushes for files and directories, plus enums for platform, file kind and open
 * mode.
 */
using Microsoft.Win32.SafeHandles;

namespace MMO.Launcher.Core;

enum DurableFilePlatform
{
    Linux,
    Windows
}

enum DurableFileKind
{
    Unknown,
    RegularFile,
    Directory
}

enum DurableFileOpenMode
{
    ReadOnly,
    Delete
}

interface INativeDurableFileSystem
{
    SafeFileHandle OpenDirectory(string fullPath);
    /// <summary>
    /// Returns a nullable handle, unlike the other open and create methods.
    /// </summary>
    SafeFileHandle? TryOpenFile(
        SafeFileHandle parentHandle,
        string parentPath,
        string fileName,
        DurableFileOpenMode mode);
    SafeFileHandle CreateNewFile(
        SafeFileHandle parentHandle,
        string parentPath,
        string fileName);
    DurableFileIdentity GetIdentity(SafeFileHandle handle);
    void FlushFile(SafeFileHandle handle);
    void FlushDirectory(SafeFileHandle handle);
    /// <summary>
    /// Takes the open source handle as well as its name, and the target name within the same
    /// parent.
    /// </summary>
    void Replace(
        SafeFileHandle parentHandle,
        string parentPath,
        SafeFileHandle sourceHandle,
        string sourceName,
        string targetName);
    void Delete(
        SafeFileHandle parentHandle,
        string parentPath,
        SafeFileHandle fileHandle,
        string fileName);
}
