/*
 * Mirrors other players' ships from the server's world snapshots. Each frame it reads NetClient's
 * latest snapshot and appends every non-local entity's pose to a per-entity buffer keyed by server
 * tick. It spawns a stripped-down copy of the ship prefab for any id it has no object for, then
 * places each copy by interpolating or extrapolating within its buffer at a render tick. Three
 * dictionaries share the same entity ids: spawned objects, last-seen times and snapshot buffers.
 * An entity that stays out of snapshots longer than the timeout is removed from all three.
 */
using UnityEngine;
using MessagePack;
using System.Collections.Generic;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Services.Core;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    public class RemotePlayerSync : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private GameObject remoteShipPrefab;
        /// <summary>
        /// Extrapolation past the newest buffered snapshot is clamped to this many ticks. Update
        /// converts ticks to seconds at 30 per second, so 6 ticks is 0.2 s of coasting along the
        /// last velocity.
        /// </summary>
        [SerializeField] private int maxExtrapolationTicks = 6; // Cap at ~200ms at 30Hz (coasts under jitter; avoids multi-second teleports)
        /// <summary>
        /// Seconds an entity may go without appearing in a snapshot before CleanupTimedOutEntities
        /// despawns it.
        /// </summary>
        [SerializeField] private float timeoutDuration = 2f;
        
        [Header("Phase 2: Tick-Based Interpolation")]
        [SerializeField] private int interpolationBackTicks = 0; // 0 = Render "now" so local weapons/targeting align; raise for smoother remote visuals (~2 ticks)
        
        /// <summary>
        /// Spawned ship copies by server entity id. The same ids key _lastSeenTime and
        /// _snapshotBuffer, and cleanup removes an id from all three together.
        /// </summary>
        private Dictionary<int, GameObject> _remoteEntities = new Dictionary<int, GameObject>();
        /// <summary>
        /// Time.time when each id last appeared in a snapshot. This dictionary, not the object
        /// list, drives the timeout in CleanupTimedOutEntities.
        /// </summary>
        private Dictionary<int, float> _lastSeenTime = new Dictionary<int, float>();
        
        // Snapshot buffers for each remote entity (entityId -> queue of snapshots)
        private Dictionary<int, List<EntitySnapshot>> _snapshotBuffer = new Dictionary<int, List<EntitySnapshot>>();
        
        private NetClient _netClient;

        public GameObject RemoteShipPrefab
        {
            get => remoteShipPrefab;
            set => remoteShipPrefab = value;
        }
        
        /// <summary>
        /// One buffered pose for one entity at one server tick, converted from the protocol's
        /// vector types into Unity types when ingested.
        /// </summary>
        private struct EntitySnapshot
        {
            public int ServerTick;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Velocity;
        }

        private void Start()
        {
            // If no NetClient is found the component disables itself, which stops Update; the
            // diagnostic log below still runs.
            _netClient = FindAnyObjectByType<NetClient>();
            if (_netClient == null)
            {
                Debug.LogError("[RemotePlayerSync] NetClient not found!");
                enabled = false;
            }
            
            // DIAGNOSTIC: Log platform info
            string platformInfo = Application.platform == RuntimePlatform.WebGLPlayer 
                ? Application.productName 
                : "Editor";
            Debug.Log($"[RemotePlayerSync] Running on: {Application.platform}, UserAgent: {platformInfo}");
        }

        private void Update()
        {
            // Nothing is rendered until NetClient holds at least one world snapshot.
            if (_netClient == null || _netClient.LatestSnapshot == null) return;

            int localPlayerId = _netClient.PlayerId;
            WorldSnapshot snapshot = _netClient.LatestSnapshot;
            
            // First pass: ingest snapshots
            foreach (var ent in snapshot.Entities)
            {
                // The local ship is not positioned here. Its own entry only feeds a drift log,
                // throttled to every 300 frames, that compares the server position with the
                // Player-tagged object.
                if (ent.EntityId == localPlayerId)
                {
                    if (Time.frameCount % 300 == 0)
                    {
                        Vector3 serverPos = new Vector3(ent.Position.X, ent.Position.Y, ent.Position.Z);
                        GameObject localShip = GameObject.FindGameObjectWithTag("Player");
                        Vector3 localPos = localShip != null ? localShip.transform.position : Vector3.zero;
                        float diff = Vector3.Distance(serverPos, localPos);
                        Debug.LogWarning($"[RemotePlayerSync] LOCAL CHECK: ServerPos={serverPos}, LocalPos={localPos}, Diff={diff:F1}m");
                    }

                    // If a remote copy exists under the local id, it and its buffer are dropped so
                    // the local ship is not drawn twice. The continue below skips the timestamp
                    // and buffer writes for the local id.
                    if (_remoteEntities.ContainsKey(localPlayerId))
                    {
                        Destroy(_remoteEntities[localPlayerId]);
                        _remoteEntities.Remove(localPlayerId);
                        _snapshotBuffer.Remove(localPlayerId);
                        Debug.Log($"[RemotePlayerSync] Destroyed Ghost Self (ID {localPlayerId})");
                    }
                    continue;
                }

                // Refreshing the timestamp for every entity in the snapshot keeps it alive in
                // CleanupTimedOutEntities.
                _lastSeenTime[ent.EntityId] = Time.time;

                // Store snapshot in buffer
                if (!_snapshotBuffer.ContainsKey(ent.EntityId))
                {
                    _snapshotBuffer[ent.EntityId] = new List<EntitySnapshot>();
                }

                // The pose is tagged with the snapshot's server tick rather than a local time, so
                // the placement pass below works in tick units.
                var entitySnapshot = new EntitySnapshot
                {
                    ServerTick = snapshot.ServerTick,
                    Position = new Vector3(ent.Position.X, ent.Position.Y, ent.Position.Z),
                    Rotation = new Quaternion(ent.Rotation.X, ent.Rotation.Y, ent.Rotation.Z, ent.Rotation.W),
                    Velocity = new Vector3(ent.Velocity.X, ent.Velocity.Y, ent.Velocity.Z)
                };

                // Snapshots are appended in arrival order, and the search loop below treats that
                // order as ascending ticks.
                _snapshotBuffer[ent.EntityId].Add(entitySnapshot);

                // Prune old snapshots (keep last 2 seconds)
                PruneOldSnapshots(ent.EntityId, snapshot.ServerTick - 60);

                // Spawn if new
                if (!_remoteEntities.ContainsKey(ent.EntityId))
                {
                    // Spawns at the pose just received. If the prefab is unset, SpawnRemoteEntity
                    // adds nothing, so this check passes again and the spawn is retried every
                    // frame.
                    SpawnRemoteEntity(ent.EntityId, entitySnapshot.Position, entitySnapshot.Rotation);
                }
            }
            
            // Second pass: interpolate (Phase 2)
            int currentTick = snapshot.ServerTick;
            // Worked case: snapshot tick 1000 with 2 back ticks gives render tick 998, which lies
            // between buffered ticks and selects interpolation.
            int renderTick = currentTick - interpolationBackTicks;
            
            // Log tick rendering state every 60 frames
            if (Time.frameCount % 60 == 0 && _remoteEntities.Count > 0)
            {
                Debug.Log($"[RemotePlayerSync] CurrentTick={currentTick}, RenderTick={renderTick}, BackTicks={interpolationBackTicks}, RemoteEntities={_remoteEntities.Count}");
            }

            foreach (var kvp in _remoteEntities)
            {
                int entityId = kvp.Key;
                GameObject shipGo = kvp.Value;
                
                // A destroyed Unity object compares equal to null, so a ship destroyed elsewhere
                // is skipped rather than moved.
                if (shipGo == null) continue;
                if (!_snapshotBuffer.ContainsKey(entityId)) continue;

                var buffer = _snapshotBuffer[entityId];
                if (buffer.Count == 0)
                {
                    if (Time.frameCount % 60 == 0)
                    {
                        Debug.LogWarning($"[RemotePlayerSync] Entity {entityId} has ZERO snapshots in buffer!");
                    }
                    continue;
                }

                // Find two snapshots to interpolate between (by tick)
                EntitySnapshot? before = null;
                EntitySnapshot? after = null;

                // Scans the ascending buffer so that before ends as the last snapshot at or before
                // the render tick, and after as the first later one. The buffer is non-empty here,
                // so at least one of them is always set.
                for (int i = 0; i < buffer.Count; i++)
                {
                    if (buffer[i].ServerTick <= renderTick)
                    {
                        before = buffer[i];
                    }
                    else
                    {
                        after = buffer[i];
                        break;
                    }
                }

                // Apply interpolation or extrapolation
                if (before.HasValue && after.HasValue)
                {
                    // Interpolate between two known snapshots
                    float t = Mathf.InverseLerp(before.Value.ServerTick, after.Value.ServerTick, renderTick);
                    
                    // Example: before at tick 10, after at tick 12 and render tick 11 give t =
                    // 0.5, so the ship sits halfway and its rotation is slerped by the same
                    // fraction.
                    shipGo.transform.position = Vector3.Lerp(before.Value.Position, after.Value.Position, t);
                    shipGo.transform.rotation = Quaternion.Slerp(before.Value.Rotation, after.Value.Rotation, t);
                    
                    if (Time.frameCount % 300 == 0)
                    {
                        Debug.Log($"[RemotePlayerSync] Entity {entityId} INTERPOLATING: Before(Tick={before.Value.ServerTick}, Pos={before.Value.Position}) After(Tick={after.Value.ServerTick}, Pos={after.Value.Position}) t={t:F2} Result={shipGo.transform.position}");
                    }
                }
                else if (before.HasValue && !after.HasValue)
                {
                    // Extrapolate forward from last known snapshot using estimated velocity
                    // This handles the case where interpolation delay means renderTick is in the future
                    int tickAhead = renderTick - before.Value.ServerTick;
                    
                    if (Time.frameCount % 300 == 0)
                    {
                        Debug.LogWarning($"[RemotePlayerSync] Entity {entityId} EXTRAPOLATING: BeforeTick={before.Value.ServerTick}, RenderTick={renderTick}, ExtrapolationTicks={tickAhead}");
                    }
                    
                    // Cap extrapolation to avoid wild predictions
                    if (tickAhead > maxExtrapolationTicks)
                    {
                        // Example: newest snapshot at tick 100 and render tick 110 give 10 ticks
                        // ahead, capped to 6. At 30 ticks per second that is 0.2 s, so a velocity
                        // of (30, 0, 0) moves the ship 6 units past its last position.
                        tickAhead = maxExtrapolationTicks;
                        if (Time.frameCount % 300 == 0)
                        {
                            Debug.LogWarning($"[RemotePlayerSync] Entity {entityId} extrapolation capped at {maxExtrapolationTicks} ticks");
                        }
                    }
                    
                    float extrapolationTime = tickAhead / 30f; // Convert ticks to seconds
                    Vector3 extrapolatedPosition = before.Value.Position + (before.Value.Velocity * extrapolationTime);
                    
                    shipGo.transform.position = extrapolatedPosition;
                    // Rotation is not extrapolated; the ship keeps the newest snapshot's
                    // orientation.
                    shipGo.transform.rotation = before.Value.Rotation; // Keep last known rotation
                }
                else if (after.HasValue)
                {
                    // No previous snapshot, use future one (shouldn't normally happen)
                    shipGo.transform.position = after.Value.Position;
                    // Reached only when every buffered snapshot is newer than the render tick,
                    // which a large interpolationBackTicks can cause; the ship snaps to the oldest
                    // of them.
                    shipGo.transform.rotation = after.Value.Rotation;
                }
            }

            // Cleanup logic
            CleanupTimedOutEntities();
        }

        /// <summary>
        /// Drops buffered snapshots older than the cutoff. Update passes the current tick minus 60,
        /// so at tick 1000 everything before tick 940 is removed, about two seconds at 30 ticks per
        /// second.
        /// </summary>
        private void PruneOldSnapshots(int entityId, int cutoffTick)
        {
            if (!_snapshotBuffer.ContainsKey(entityId)) return;
            
            _snapshotBuffer[entityId].RemoveAll(s => s.ServerTick < cutoffTick);
        }

        /// <summary>
        /// Builds the visual copy of another player's ship. It is instantiated from the prefab at
        /// the first known pose, scaled like other ships and renamed with its entity id. It is made
        /// kinematic and stripped of its controller, autopilot, camera and audio-listener
        /// components by type name.
        /// </summary>
        private void SpawnRemoteEntity(int entityId, Vector3 position, Quaternion rotation)
        {
            if (remoteShipPrefab == null) return;

            GameObject remoteShip = Instantiate(remoteShipPrefab, position, rotation);
            
            // Apply scale from PrefabScale service (consistency with local player/enemies)
            PrefabScale scaleService = PrefabScale.Instance;
            if (scaleService != null)
            {
                // Scale comes from PrefabScale, keyed by the prefab's name; without that service
                // the copy falls back to unit scale.
                remoteShip.transform.localScale = scaleService.GetFrameScale(remoteShipPrefab.name);
            }
            else
            {
                remoteShip.transform.localScale = Vector3.one;
            }
            
            // Mark as remote
            remoteShip.name = $"RemotePlayer_{entityId}";
            
            // Disable physics/controls but keep visuals
            Rigidbody rb = remoteShip.GetComponent<Rigidbody>();
            if (rb)
            {
                // Kinematic keeps physics from moving the body, leaving Update's transform writes
                // as the only source of motion.
                rb.isKinematic = true;
            }
            
            // Add logic to prevent input processing on remote ship
            DestroyComponent(remoteShip, "ShipController");
            // Components are looked up by type name; a name with no matching component on the copy
            // is simply ignored by DestroyComponent.
            DestroyComponent(remoteShip, "ShipAutopilot");
            DestroyComponent(remoteShip, "ShipCamera");
            DestroyComponent(remoteShip, "AudioListener");
            
            // Assign server ID to the entity info
            EntityInfo entityInfo = remoteShip.GetComponent<EntityInfo>();
            if (entityInfo == null)
            {
                entityInfo = remoteShip.AddComponent<EntityInfo>();
            }
            // EntityInfo is added when the prefab lacks one, so ConfigureCombatEntity always has a
            // component to receive the server entity id.
            entityInfo.ConfigureCombatEntity(entityId, hasCombatHp: true);
            
            try 
            { 
                // Clearing the tag keeps the Player-tag lookup in Update from returning a remote
                // copy when the prefab carries that tag.
                remoteShip.tag = "Untagged"; 
            } 
            catch (UnityEngine.UnityException e) 
            { 
                Debug.LogWarning($"[RemotePlayerSync] Could not set Player tag on remote ship: {e.Message}");
            }

            // Add cannot collide here, because Update only calls this method for ids not yet in
            // _remoteEntities.
            _remoteEntities.Add(entityId, remoteShip);
            Debug.Log($"[RemotePlayerSync] Spawned remote player {entityId} at {position}, Rotation={rotation}, Scale={remoteShip.transform.localScale}");
        }

        private void CleanupTimedOutEntities()
        {
            // Expired ids are collected first, because removing entries from a Dictionary while
            // enumerating it throws.
            List<int> toRemove = new List<int>();
            foreach (var kvp in _lastSeenTime)
            {
                if (Time.time - kvp.Value > timeoutDuration)
                {
                    toRemove.Add(kvp.Key);
                }
            }

            foreach (int id in toRemove)
            {
                // An id can have a timestamp but no object, for example while the prefab is unset;
                // the other dictionaries are cleared either way.
                if (_remoteEntities.TryGetValue(id, out GameObject go))
                {
                    Destroy(go);
                }
                _remoteEntities.Remove(id);
                _lastSeenTime.Remove(id);
                _snapshotBuffer.Remove(id);
                Debug.Log($"[RemotePlayerSync] Despawned remote player {id} (Timeout)");
            }
        }

        /// <summary>
        /// GetComponent(string) resolves the component by type name and returns null when the
        /// object has none, in which case nothing is destroyed.
        /// </summary>
        private void DestroyComponent(GameObject go, string componentName)
        {
            var comp = go.GetComponent(componentName);
            if (comp != null) Destroy(comp);
        }
    }
}
