#!/bin/sh
# Stand-in for the game client (the real game can't be had here). It writes the launcher's
# readiness signal from its environment, then stays running for $1 seconds (default 600).
printf '{"nonce":"%s","slotId":"%s","treeHash":"%s"}\n' \
  "$MMO_LAUNCHER_READY_NONCE" "$MMO_LAUNCHER_SLOT_ID" "$MMO_LAUNCHER_TREE_HASH" > "$MMO_LAUNCHER_READY_PATH.tmp"
mv "$MMO_LAUNCHER_READY_PATH.tmp" "$MMO_LAUNCHER_READY_PATH"
echo "Stand-in client running from slot $MMO_LAUNCHER_SLOT_ID"
exec sleep "${1:-600}"
