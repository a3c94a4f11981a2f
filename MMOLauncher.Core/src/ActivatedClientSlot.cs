/*
 * Describes one installed client slot chosen for launch, together with the installation state it
 * came from.
 */
namespace MMO.Launcher.Core;

public sealed record ActivatedClientSlot(
    string SlotId,
    string SlotRoot,
    string ExecutablePath,
    string Platform,
    string TreeHash,
    InstallationState State);
