/*
 * Keeps a client-side list of ship cargo containers and asks the server for a storage id for each
 * one. Start fills the list with ten empty containers of capacity 20. RequestStorageId sends a
 * request for one slot through a NetClient found in the scene, and OnStorageIdReceived later
 * writes the returned id into the container for that slot. Each Awake overwrites the static
 * Instance, so the manager that woke most recently is the one returned.
 */
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Client.Networking;

namespace VelteDor.Client.Gameplay
{
    public class ShipInventoryManager : MonoBehaviour
    {
        public static ShipInventoryManager Instance { get; private set; }

        // List of 10 Ship Containers. Each StorageID is assigned by the server on request.
        private List<ShipContainer> _containers = new List<ShipContainer>();
        
        /// <summary>
        /// Returns the live list, not a copy, so changes made by callers affect this manager's
        /// containers.
        /// </summary>
        public List<ShipContainer> Containers => _containers;

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            InitializePlaceholderContainers();
        }

        private void InitializePlaceholderContainers()
        {
            // The list is cleared before filling, so after Start the slots are exactly indices 0
            // to 9, all with empty ids.
            _containers.Clear();
            for (int i = 0; i < 10; i++)
            {
                _containers.Add(new ShipContainer
                {
                    SlotIndex = i,
                    Capacity = 20,
                    // Assigned via C_REQUEST_STORAGE_ID
                    StorageId = string.Empty
                });
            }
            Debug.Log($"[ShipInventoryManager] Initialized {_containers.Count} placeholder containers.");
        }

        public void RequestStorageId(int slotIndex)
        {
            // Find the NetClient to send the request
            var netClient = Object.FindAnyObjectByType<VelteDor.Client.Networking.NetClient>();
            if (netClient == null)
            {
                Debug.LogError("[ShipInventoryManager] NetClient not found!");
                return;
            }

            Debug.Log($"[ShipInventoryManager] Requesting Storage ID for Slot {slotIndex}...");
            // Send RequestStorageId
            var msg = new RequestStorageId
            {
                SlotIndex = slotIndex,
                ClientTimeMsUtc = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            netClient.Send(NetMsgId.RequestStorageId, msg);
            Debug.Log($"[ShipInventoryManager] Sent RequestStorageId for Slot {slotIndex}");
        }

        // Called when server returns the StorageID
        public void OnStorageIdReceived(int slotIndex, string newStorageId)
        {
            // A slot index with no matching container is ignored without any log.
            var container = _containers.Find(c => c.SlotIndex == slotIndex);
            if (container != null)
            {
                container.StorageId = newStorageId;
                Debug.Log($"[ShipInventoryManager] Assigned Storage ID {newStorageId} to Slot {slotIndex}");
            }
        }
        
        // Placeholder container class
        public class ShipContainer
        {
            public int SlotIndex;
            public int Capacity;
            public string StorageId;    // empty until server assigns
            /// <summary>
            /// Items held locally for this container; the list starts empty.
            /// </summary>
            public List<ItemInstance> LocalItems = new List<ItemInstance>();
        }
    }
}
