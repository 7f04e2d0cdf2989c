/*
 * Shows the entities in the NetClient's latest snapshot as coloured cubes that are kept in step
 * with it every frame. Update compares the snapshot's entity ids with the cubes it holds. It
 * spawns a cube for a new id, moves the cube for a known id, and destroys cubes whose ids have
 * dropped out. The local player's own id is never drawn. Every cube is parented under one
 * container object, which is destroyed along with this component.
 */
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    [RequireComponent(typeof(NetClient))]
    public class EntityView : MonoBehaviour
    {
        private NetClient _netClient;
        private Dictionary<int, GameObject> _entities = new();
        private GameObject _container;

        private void Start()
        {
            _netClient = GetComponent<NetClient>();

            // Create container for entities
            _container = new GameObject("Players");
            // The cubes are placed with world-space positions, so a container at the origin leaves
            // them exactly where the server put them.
            _container.transform.position = Vector3.zero;
        }

        private void Update()
        {
            // With no snapshot yet, the existing cubes are left as they are rather than cleared.
            if (_netClient.LatestSnapshot == null)
                return;

            // Create a set of active entity IDs
            HashSet<int> activeIds = new();

            // Process each entity in snapshot
            foreach (var entity in _netClient.LatestSnapshot.Entities)
            {
                // The own player's id is recorded as active before being skipped, so it is never
                // treated as stale. No cube is ever created for it, so nothing is removed either.
                activeIds.Add(entity.EntityId);

                // Don't spawn our own player
                if (entity.EntityId == _netClient.PlayerId)
                    continue;

                if (!_entities.ContainsKey(entity.EntityId))
                {
                    // Spawn new entity
                    SpawnEntity(entity);
                }
                else
                {
                    // Update existing entity
                    UpdateEntity(entity);
                }
            }

            // Remove entities that are no longer in snapshot
            var toRemove = new List<int>();
            // Stale ids are collected first and removed afterwards, because removing entries from
            // a Dictionary while enumerating it throws.
            foreach (var kvp in _entities)
            {
                if (!activeIds.Contains(kvp.Key))
                {
                    toRemove.Add(kvp.Key);
                }
            }

            foreach (var id in toRemove)
            {
                Object.Destroy(_entities[id]);
                _entities.Remove(id);
            }
        }

        private void SpawnEntity(EntityState state)
        {
            // Simple cube representation for entities
            var entity = GameObject.CreatePrimitive(PrimitiveType.Cube);
            entity.name = $"Entity_{state.EntityId}";

            // Set parent
            entity.transform.parent = _container.transform;

            // Color based on entity type
            var renderer = entity.GetComponent<Renderer>();
            renderer.material.color = GetEntityColor(state.EntityType);

            // Set initial position/rotation
            entity.transform.position = new Vector3(
                state.Position.X,
                state.Position.Y,
                state.Position.Z
            );

            // The quaternion components are used exactly as received, with no normalising.
            entity.transform.rotation = new Quaternion(
                state.Rotation.X,
                state.Rotation.Y,
                state.Rotation.Z,
                state.Rotation.W
            );

            // Spawning happens only when the id is absent, so this adds the entry rather than
            // replacing an existing cube.
            _entities[state.EntityId] = entity;

            Debug.Log($"[EntityView] Spawned entity {state.EntityId} (type: {state.EntityType})");
        }

        private void UpdateEntity(EntityState state)
        {
            var entity = _entities[state.EntityId];

            // Direct position update - server is authoritative
            entity.transform.position = new Vector3(
                state.Position.X,
                state.Position.Y,
                state.Position.Z
            );

            // Direct rotation update
            entity.transform.rotation = new Quaternion(
                state.Rotation.X,
                state.Rotation.Y,
                state.Rotation.Z,
                state.Rotation.W
            );
        }

        /// <summary>
        /// Types 0 to 3 get their own colour; any other byte value shows as gray.
        /// </summary>
        private Color GetEntityColor(byte entityType)
        {
            // Different colors for different entity types
            return entityType switch
            {
                0 => Color.blue,
                1 => Color.red,
                2 => Color.yellow,
                3 => Color.magenta,
                _ => Color.gray
            };
        }

        private void OnDestroy()
        {
            if (_container != null)
            {
                // Destroying the container also destroys every child cube. The dictionary itself
                // is not emptied.
                Object.Destroy(_container);
            }
        }
    }
}
