using System;
using System.Collections.Generic;
using MessagePack;
using UnityEngine;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Client-side view of the player's rocket magazines, keyed by module key.
    /// Server-authored via RocketMagazinesState; this store just mirrors it and
    /// raises Updated so UI refreshes. No local prediction.
    /// </summary>
    public static class RocketMagazineStore
    {
        /// <summary>
        /// All three maps share a key and are filled together only from a server snapshot, apart
        /// from SetRounds.
        /// </summary>
        private static readonly Dictionary<string, int> Rounds = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> Ammo = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, long> ReloadEndsUtcMs = new(StringComparer.Ordinal);

        public static event Action Updated;

        /// <summary>
        /// Whether any RocketMagazinesState has landed since the last Clear(). Before the first
        /// snapshot Rounds is empty and GetRounds() answers 0 for a key that may in fact be loaded.
        /// </summary>
        public static bool HasServerState { get; private set; }

        /// <summary>
        /// Composite key for one launcher: the module name plus the slot indices, in the given
        /// order, joined by commas. Without slot indices the key is the module name alone.
        /// </summary>
        public static string BuildModuleKey(string moduleName, IReadOnlyList<byte> slotIndices)
        {
            // An empty or null module name yields an empty key, which every getter treats as "no
            // magazine".
            if (string.IsNullOrEmpty(moduleName)) return string.Empty;
            if (slotIndices == null || slotIndices.Count == 0) return moduleName;
            var parts = new string[slotIndices.Count];
            for (var i = 0; i < slotIndices.Count; i++) parts[i] = slotIndices[i].ToString();
            // For example, module "RL" with slots [2, 0] gives "RL|2,0"; slot order matters, so
            // [0, 2] is a different launcher.
            return moduleName + "|" + string.Join(",", parts);
        }

        public static int GetRounds(string moduleKey)
        {
            // A missing key answers 0; check HasServerState to tell "empty" from "not yet
            // received".
            return string.IsNullOrEmpty(moduleKey) ? 0 : (Rounds.TryGetValue(moduleKey, out var rounds) ? rounds : 0);
        }

        public static int GetLoadedAmmo(string moduleKey)
        {
            // 0 means no ammo loaded or unknown key; RequestLoad rejects ids of 0 or below for
            // that reason.
            return string.IsNullOrEmpty(moduleKey) ? 0 : (Ammo.TryGetValue(moduleKey, out var ammoDefinitionId) ? ammoDefinitionId : 0);
        }

        /// <summary>
        /// Locally overrides the round count for a module key; negative values are clamped to 0.
        /// </summary>
        public static void SetRounds(string moduleKey, int rounds)
        {
            if (string.IsNullOrEmpty(moduleKey)) return;
            // This local value lasts only until the next snapshot, which clears and rebuilds every
            // map.
            Rounds[moduleKey] = Mathf.Max(0, rounds);
        }

        /// <summary>
        /// Seconds remaining for the magazine's reload, 0 when not reloading. Computed from the
        /// snapshot's deadline against the current UTC clock on every call.
        /// </summary>
        public static float ReloadSecondsRemaining(string moduleKey)
        {
            // A deadline of 0 or below means not reloading.
            if (string.IsNullOrEmpty(moduleKey) || !ReloadEndsUtcMs.TryGetValue(moduleKey, out var ends) || ends <= 0)
            {
                return 0f;
            }

            // Depends on the local clock agreeing with the server's; a deadline 2500 ms ahead
            // returns 2.5.
            var remainingMs = ends - System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return remainingMs > 0 ? remainingMs / 1000f : 0f;
        }

        public static bool IsReloading(string moduleKey) => ReloadSecondsRemaining(moduleKey) > 0f;

        /// <summary>
        /// Ask the server to load a magazine with the given ammo definition. The server does all
        /// validation; this method only asks, and the next state snapshot carries the outcome.
        /// </summary>
        public static void RequestLoad(string moduleKey, int ammoDefinitionId)
        {
            var netClient = NetClient.Instance;
            if (netClient == null || string.IsNullOrEmpty(moduleKey) || ammoDefinitionId <= 0) return;

            // The handler is registered before sending so the reply snapshot is not missed.
            EnsureHandler();
            netClient.Send(NetMsgId.LoadModuleAmmoRequest, new LoadModuleAmmoRequest
            {
                ModuleKey = moduleKey,
                AmmoDefinitionId = ammoDefinitionId,
            });
        }

        private static NetClient _handlerClient;

        /// <summary>
        /// Idempotent handler registration on the current NetClient (a new one is made after a return
        /// to login); does nothing while NetClient.Instance is null.
        /// </summary>
        public static void EnsureHandler()
        {
            // If no client exists yet, the next Request or RequestLoad retries registration.
            if (NetClient.Instance == null || _handlerClient == NetClient.Instance) return;
            NetClient.Instance.RegisterHandler(NetMsgId.RocketMagazinesState, OnStatePayload);
            _handlerClient = NetClient.Instance;
        }

        /// <summary>
        /// Ask the server for the personal magazine snapshot.
        /// </summary>
        public static void Request()
        {
            var netClient = NetClient.Instance;
            if (netClient == null) return;

            EnsureHandler();
            netClient.Send(NetMsgId.RequestRocketMagazines, new RequestRocketMagazines());
        }

        /// <summary>Call on disconnect.</summary>
        public static void Clear()
        {
            Rounds.Clear();
            Ammo.Clear();
            ReloadEndsUtcMs.Clear();
            HasServerState = false;
        }

        private static void OnStatePayload(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
            {
                return;
            }

            try
            {
                var state = MessagePackSerializer.Deserialize<RocketMagazinesState>(payload, PacketCodec.Options);
                if (state == null)
                {
                    return;
                }

                // A snapshot replaces the whole state; keys absent from it are dropped, not kept.
                Rounds.Clear();
                Ammo.Clear();
                ReloadEndsUtcMs.Clear();
                // A null magazine list is valid: the player owns no magazine.
                if (state.Magazines != null)
                {
                    foreach (var entry in state.Magazines)
                    {
                        if (entry != null && !string.IsNullOrEmpty(entry.ModuleKey))
                        {
                            // RoundsLoaded is cast to int; it is stored as-is, not clamped like
                            // SetRounds.
                            Rounds[entry.ModuleKey] = (int)entry.RoundsLoaded;
                            Ammo[entry.ModuleKey] = entry.AmmoDefinitionId;
                            ReloadEndsUtcMs[entry.ModuleKey] = entry.ReloadEndsUtcMs;
                        }
                    }
                }

                // Updated fires only after a snapshot decodes; decode failures leave the previous
                // state in place.
                HasServerState = true;
                Updated?.Invoke();
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[RocketMagazineStore] Failed to decode RocketMagazinesState: {exception.Message}");
            }
        }
    }
}
