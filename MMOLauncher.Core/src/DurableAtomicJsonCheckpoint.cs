/*
 * Names nine points in writing, renaming, flushing, reading back and deleting a JSON file, and an
 * observer called at each.
 */
namespace MMO.Launcher.Core;

enum DurableAtomicJsonCheckpoint
{
    AfterTemporaryFlush,
    BeforeRename,
    AfterRename,
    BeforeNamespaceFlush,
    AfterNamespaceFlush,
    AfterReadBack,
    BeforeDelete,
    AfterDelete,
    AfterDeleteNamespaceFlush
}

interface IDurableAtomicJsonObserver
{
    void OnCheckpoint(DurableAtomicJsonCheckpointContext context);
}
