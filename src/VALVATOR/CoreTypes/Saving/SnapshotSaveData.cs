/*
 * Groups a list of ship save data, spawned object records and server data into one snapshot; the
 * lists start empty.
 */
using System;
using System.Collections.Generic;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class SnapshotSaveData {
        public List<ShipSaveData> ships = new();
        public List<SpawnedObjectSaveData> spawnedObjects = new();
        public ServerSaveData server = new();
    }
}
