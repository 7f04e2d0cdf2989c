/*
 * Turns protocol messages into byte packets and back, using MessagePack for the body and a
 * three-byte header in front of it. Encode serializes a message with the shared Options and puts a
 * marker byte of 1 in front, followed by the message id in little-endian order. TryDecode checks
 * that header, reads the id and picks the concrete message type for it from a fixed switch. Both
 * directions use the same static Options, which the static constructor builds once from a chain of
 * custom resolvers ending in the contractless standard one, so any change to Options affects every
 * later encode and decode. Decode failures go to the console and the OnDecodeError callback
 * instead of being thrown.
 */
using System;
using system = System;
using MessagePack;
using MessagePack.Resolvers;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization
{
    /// <summary>
    /// Holds no instance state. The header layout, the serializer options and the error hook are
    /// all static, so every caller in the process shares them.
    /// </summary>
    public static class PacketCodec
    {
        /// <summary>
        /// One marker byte plus two bytes of message id. Encode writes exactly this many bytes
        /// before the body and TryDecode skips the same count, so both must change together if the
        /// header layout changes.
        /// </summary>
        private const int HeaderSize = 3;
        /// <summary>
        /// Optional hook that gets the message id, exception message and stack trace for each body
        /// that throws while deserializing. It is a plain public field rather than an event, so
        /// assigning it with = replaces any earlier handler and any code may clear it. A null value
        /// means nothing is called.
        /// </summary>
        public static Action<string> OnDecodeError;
        
        /// <summary>
        /// Shared by Encode and TryDecode. The public setter lets code swap in other options at run
        /// time, but a packet has to be decoded with options that resolve the same formatters it
        /// was encoded with, or the body may not read back as it was written.
        /// </summary>
        public static MessagePackSerializerOptions Options { get; set; }

        /// <summary>
        /// Runs once, before the first use of any member, so Options is in place before the first
        /// Encode or TryDecode.
        /// </summary>
        static PacketCodec()
        {
            // UntrustedData turns on the library's protections for input from outside the process,
            // such as a cap on object nesting depth and collision-resistant hashing for dictionary
            // keys. The composite resolver asks each listed resolver in order for a formatter and
            // takes the first one it gets, so the custom resolvers take precedence over
            // ContractlessStandardResolver. That resolver comes last and serializes the remaining
            // types by their public members without needing attributes. A new resolver placed
            // after the contractless one would rarely be reached, because the fallback answers for
            // almost any type first.
            Options = MessagePackSerializerOptions.Standard
                .WithSecurity(MessagePackSecurity.UntrustedData)
                .WithResolver(CompositeResolver.Create(
                    ConsumeItemPacketResolver.Instance,
                    UpdateShipVisualsPacketResolver.Instance,
                    GmCheatsPacketResolver.Instance,
                    GmDropDestructionPacketResolver.Instance,
                    SpawnTriggerPacketResolver.Instance,
                    BlueprintPacketResolver.Instance,
                    AccountShipPacketResolver.Instance,
                    LootBoxPacketResolver.Instance,
                    FleetFeedPacketResolver.Instance,
                    ContractlessStandardResolver.Instance
                ));
            // Logs to Unity's console once, when the options are built. This requires UnityEngine
            // to be referenced wherever this shared code is compiled.
            UnityEngine.Debug.Log("[PacketCodec] Static constructor: Using CompositeResolver with ConsumeItemPacketResolver");
        }

        /// <summary>
        /// Serializes message with Options and returns a new array holding the header and then the
        /// body. Nothing checks that msgId matches T. The caller must pass the id whose case in
        /// TryDecode deserializes to the same type, or the receiver will read the body as a
        /// different message or fail to read it at all. Exceptions from the serializer are not
        /// caught here and reach the caller.
        /// </summary>
        public static byte[] Encode<T>(NetMsgId msgId, T message)
        {
            // The body is produced in full first, so its length is known before the packet array
            // is sized.
            var bodyBytes = MessagePackSerializer.Serialize(message, Options);
            // For example, a 10-byte body gives a 13-byte packet, with the body starting at index
            // 3.
            var packet = new byte[HeaderSize + bodyBytes.Length];
            // Leading marker byte. TryDecode rejects any packet whose first byte is not 1.
            packet[0] = 1;
            // Low byte of the id comes first. For an id value of 0x0203, this stores 0x03 here and
            // 0x02 at index 2. Only the low 16 bits of the id are written, which is the range
            // TryDecode can read back.
            packet[1] = (byte)((ushort)msgId & 0xFF);
            // Shifting the 16-bit value right by eight leaves only its upper half, which goes into
            // the third header byte.
            packet[2] = (byte)(((ushort)msgId >> 8) & 0xFF);
            // Copies the whole body behind the header. The serializer's array is not used after
            // this.
            Array.Copy(bodyBytes, 0, packet, HeaderSize, bodyBytes.Length);
            return packet;
        }

        /// <summary>
        /// Returns true only when the header is valid, the id has a case below and the body
        /// deserializes to a non-null object. message is null on every false result. msgId stays at
        /// its default when the packet is too short or the marker is wrong, and holds the parsed id
        /// on every later outcome, so a caller can still log which message failed. Deserialization
        /// exceptions are caught and reported, not thrown.
        /// </summary>
        public static bool TryDecode(ReadOnlySpan<byte> packet, out NetMsgId msgId, out object message)
        {
            // Out parameters must be assigned on every path, so these defaults are what the two
            // early returns hand back.
            msgId = default;
            message = null;

            // Anything shorter than the header cannot hold an id. A packet of exactly three bytes
            // passes with an empty body and goes on to the deserializer, inside the try below.
            if (packet.Length < HeaderSize) return false;
            // Same marker that Encode writes at index 0. A mismatch returns false without any
            // report.
            if (packet[0] != 1) return false;

            // Rebuilds the id little-endian. Bytes 0x03 then 0x02 give 0x03 | 0x0200 = 0x0203, the
            // value Encode started from.
            ushort idVal = (ushort)(packet[1] | (packet[2] << 8));
            // The cast accepts any 16-bit value, including ones with no named member. Those reach
            // the default case and return false.
            msgId = (NetMsgId)idVal;

            // The header carries no length, so the body runs to the end of the span.
            var bodySpan = packet.Slice(HeaderSize);
            
            // Covers only deserialization. The header checks above fail with a plain false and no
            // report.
            try
            {
                // Each case copies the body into a new array with ToArray and deserializes it as
                // the one type tied to that id. Adding a message therefore needs both a NetMsgId
                // value and a case here. Without the case, the id falls to default and every such
                // packet is dropped silently.
                switch (msgId)
                {
                    // The type named in each case must be the one the sender passed as T to Encode
                    // for this id, because the packet carries only the id and never the type.
                    case NetMsgId.ConnectHello: message = MessagePackSerializer.Deserialize<ConnectHello>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.ConnectAccept: message = MessagePackSerializer.Deserialize<ConnectAccept>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.InputCmd: message = MessagePackSerializer.Deserialize<InputCmd>(bodySpan.ToArray(), Options); break;
                    // Every case calls ToArray, so each decoded packet costs one extra allocation
                    // the size of its body before parsing starts.
                    case NetMsgId.WorldSnapshot: message = MessagePackSerializer.Deserialize<WorldSnapshot>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.ReliableEvent: message = MessagePackSerializer.Deserialize<ReliableEvent>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.Ping: message = MessagePackSerializer.Deserialize<Ping>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.Pong: message = MessagePackSerializer.Deserialize<Pong>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SectorJumpRequest: message = MessagePackSerializer.Deserialize<SectorJumpRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SectorJumpAck: message = MessagePackSerializer.Deserialize<SectorJumpAck>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.AsteroidField: message = MessagePackSerializer.Deserialize<AsteroidField>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.DisconnectNotify: message = MessagePackSerializer.Deserialize<DisconnectNotify>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.RequestAction: message = MessagePackSerializer.Deserialize<RequestAction>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.ActionGranted: message = MessagePackSerializer.Deserialize<ActionGranted>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.ActivityStateRequest: message = MessagePackSerializer.Deserialize<ActivityStateRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.ActivityStateApproval: message = MessagePackSerializer.Deserialize<ActivityStateApproval>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.CheckUsernameRequest: message = MessagePackSerializer.Deserialize<CheckUsernameRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.CheckUsernameResponse: message = MessagePackSerializer.Deserialize<CheckUsernameResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.RegisterRequest: message = MessagePackSerializer.Deserialize<RegisterRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.RegisterConfirmRequest: message = MessagePackSerializer.Deserialize<RegisterConfirmRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.LoginRequest: message = MessagePackSerializer.Deserialize<LoginRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.AuthSuccess: message = MessagePackSerializer.Deserialize<AuthSuccess>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.AuthFailure: message = MessagePackSerializer.Deserialize<AuthFailure>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.RefreshRequest: message = MessagePackSerializer.Deserialize<RefreshRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.RefreshSuccess: message = MessagePackSerializer.Deserialize<RefreshSuccess>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.ServiceProviderRequest: message = MessagePackSerializer.Deserialize<ServiceProviderRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.ServiceProviderInfo: message = MessagePackSerializer.Deserialize<ServiceProviderInfo>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SectorServiceAreasRequest: message = MessagePackSerializer.Deserialize<SectorServiceAreasRequest>(bodySpan.ToArray(), Options); break;
                    // The id and the type have different names here: SectorServiceAreasResponse is
                    // read as SectorServiceAreasPacket.
                    case NetMsgId.SectorServiceAreasResponse: message = MessagePackSerializer.Deserialize<SectorServiceAreasPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.Inventory: message = MessagePackSerializer.Deserialize<InventoryPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.RequestStorageId: message = MessagePackSerializer.Deserialize<RequestStorageId>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.StorageIdAssigned: message = MessagePackSerializer.Deserialize<StorageIdAssigned>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.InventoryMove: message = MessagePackSerializer.Deserialize<InventoryMovePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.PurchaseStorage: message = MessagePackSerializer.Deserialize<PurchaseStoragePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.RequestInventory: message = MessagePackSerializer.Deserialize<RequestInventoryPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.StorageRenameRequest: message = MessagePackSerializer.Deserialize<StorageRenameRequestPacket>(bodySpan.ToArray(), Options); break;
                    // ConsumeItemPacketResolver is listed first in the composite resolver, so if
                    // it supplies a formatter for this type, that formatter is used ahead of every
                    // other resolver.
                    case NetMsgId.ConsumeItem: message = MessagePackSerializer.Deserialize<ConsumeItemPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.UninstallModule: message = MessagePackSerializer.Deserialize<UninstallModulePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.StoreCatalogRequest: message = MessagePackSerializer.Deserialize<StoreCatalogRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.StoreCatalogResponse: message = MessagePackSerializer.Deserialize<StoreCatalogResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.PurchaseStoreItem: message = MessagePackSerializer.Deserialize<PurchaseStoreItemPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.PurchaseStoreItemResult: message = MessagePackSerializer.Deserialize<PurchaseStoreItemResult>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SellStoreItem: message = MessagePackSerializer.Deserialize<SellStoreItemPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SellStoreItemResult: message = MessagePackSerializer.Deserialize<SellStoreItemResult>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SellStoreItemsBatch: message = MessagePackSerializer.Deserialize<SellStoreItemsBatchPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SellStoreItemsBatchResult: message = MessagePackSerializer.Deserialize<SellStoreItemsBatchResult>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.CraftingStateRequest: message = MessagePackSerializer.Deserialize<CraftingStateRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.CraftingStatePacket: message = MessagePackSerializer.Deserialize<CraftingStatePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.ResearchStartRequest: message = MessagePackSerializer.Deserialize<ResearchStartRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.ResearchStartResponse: message = MessagePackSerializer.Deserialize<ResearchStartResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.CraftModuleRequest: message = MessagePackSerializer.Deserialize<CraftModuleRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.CraftModuleResponse: message = MessagePackSerializer.Deserialize<CraftModuleResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.AccountShipListRequest: message = MessagePackSerializer.Deserialize<AccountShipListRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.AccountShipListResponse: message = MessagePackSerializer.Deserialize<AccountShipListResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.CreateAccountShipRequest: message = MessagePackSerializer.Deserialize<CreateAccountShipRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.CreateAccountShipResponse: message = MessagePackSerializer.Deserialize<CreateAccountShipResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SwitchActiveShipRequest: message = MessagePackSerializer.Deserialize<SwitchActiveShipRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SwitchActiveShipResponse: message = MessagePackSerializer.Deserialize<SwitchActiveShipResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.RecycleAccountShipRequest: message = MessagePackSerializer.Deserialize<RecycleAccountShipRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.RecycleAccountShipResponse: message = MessagePackSerializer.Deserialize<RecycleAccountShipResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmStoreCatalogGetRequest: message = MessagePackSerializer.Deserialize<GmStoreCatalogGetRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmStoreCatalogGetResponse: message = MessagePackSerializer.Deserialize<GmStoreCatalogGetResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmStoreCatalogAddRequest: message = MessagePackSerializer.Deserialize<GmStoreCatalogAddRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmStoreCatalogRemoveRequest: message = MessagePackSerializer.Deserialize<GmStoreCatalogRemoveRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmStoreCatalogMutateResponse: message = MessagePackSerializer.Deserialize<GmStoreCatalogMutateResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmStructureSpawnRequest: message = MessagePackSerializer.Deserialize<GmStructureSpawnRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmStructureSpawnResponse: message = MessagePackSerializer.Deserialize<GmStructureSpawnResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmStructureDespawnRequest: message = MessagePackSerializer.Deserialize<GmStructureDespawnRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmStructureDespawnResponse: message = MessagePackSerializer.Deserialize<GmStructureDespawnResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmCheatsGetRequest: message = MessagePackSerializer.Deserialize<GmCheatsGetRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmCheatsSetRequest: message = MessagePackSerializer.Deserialize<GmCheatsSetRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmCheatsResponse: message = MessagePackSerializer.Deserialize<GmCheatsResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmUpdateStatusRequest: message = MessagePackSerializer.Deserialize<GmUpdateStatusRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmUpdateStatusResponse: message = MessagePackSerializer.Deserialize<GmUpdateStatusResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmServerSettingsRequest: message = MessagePackSerializer.Deserialize<GmServerSettingsRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmServerSettingsResponse: message = MessagePackSerializer.Deserialize<GmServerSettingsResponse>(bodySpan.ToArray(), Options); break;
                    // Like every type in this switch, this one is read with the resolver chain
                    // from the static constructor. Reordering resolvers there can change which
                    // formatter parses this body.
                    case NetMsgId.UpdateShipVisuals: message = MessagePackSerializer.Deserialize<UpdateShipVisualsPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.ConsoleCommand: message = MessagePackSerializer.Deserialize<ConsoleCommandPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.ConsoleResponse: message = MessagePackSerializer.Deserialize<ConsoleResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.RequestItemDefinitions: message = MessagePackSerializer.Deserialize<RequestItemDefinitions>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.ItemDefinitionsList: message = MessagePackSerializer.Deserialize<ItemDefinitionsList>(bodySpan.ToArray(), Options); break;
                    // ShipStatsUpdate bodies are read as ShipStatsSnapshot, so handlers should
                    // expect that type for this id.
                    case NetMsgId.ShipStatsUpdate: message = MessagePackSerializer.Deserialize<ShipStatsSnapshot>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.ShipActionRequest: message = MessagePackSerializer.Deserialize<ShipActionRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.ShipActionResult: message = MessagePackSerializer.Deserialize<ShipActionResult>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.PlayerDestructionEvent: message = MessagePackSerializer.Deserialize<PlayerDestructionEvent>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.PlayerReconstructRequest: message = MessagePackSerializer.Deserialize<PlayerReconstructRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.PlayerReconstructAck: message = MessagePackSerializer.Deserialize<PlayerReconstructAck>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.UnderAttackNotify: message = MessagePackSerializer.Deserialize<UnderAttackNotify>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.WeaponShotBroadcast: message = MessagePackSerializer.Deserialize<WeaponShotBroadcast>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.RocketLaunch: message = MessagePackSerializer.Deserialize<RocketLaunch>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.RocketDetonate: message = MessagePackSerializer.Deserialize<RocketDetonate>(bodySpan.ToArray(), Options); break;
                    // Both barrel exit ids decode to the same BarrelExitSync type, so the returned
                    // object alone does not show which of the two ids it arrived under. The caller
                    // has to check msgId.
                    case NetMsgId.BarrelExitSyncRequest: message = MessagePackSerializer.Deserialize<BarrelExitSync>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.BarrelExitSyncBroadcast: message = MessagePackSerializer.Deserialize<BarrelExitSync>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.FeedbackSubmitRequest: message = MessagePackSerializer.Deserialize<FeedbackSubmitRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.FeedbackSubmitResponse: message = MessagePackSerializer.Deserialize<FeedbackSubmitResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.FeedbackListRequest: message = MessagePackSerializer.Deserialize<FeedbackListRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.FeedbackListResponse: message = MessagePackSerializer.Deserialize<FeedbackListResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.FeedbackDetailRequest: message = MessagePackSerializer.Deserialize<FeedbackDetailRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.FeedbackDetailResponse: message = MessagePackSerializer.Deserialize<FeedbackDetailResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.FeedbackMarkReadRequest: message = MessagePackSerializer.Deserialize<FeedbackMarkReadRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.FeedbackMarkReadResponse: message = MessagePackSerializer.Deserialize<FeedbackMarkReadResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.FeedbackUnreadCountRequest: message = MessagePackSerializer.Deserialize<FeedbackUnreadCountRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.FeedbackUnreadCountResponse: message = MessagePackSerializer.Deserialize<FeedbackUnreadCountResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmUserSearchRequest: message = MessagePackSerializer.Deserialize<GmUserSearchRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmUserSearchResponse: message = MessagePackSerializer.Deserialize<GmUserSearchResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmUserActionRequest: message = MessagePackSerializer.Deserialize<GmUserActionRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmUserActionResponse: message = MessagePackSerializer.Deserialize<GmUserActionResponse>(bodySpan.ToArray(), Options); break;
                    // Several custom resolvers sit in front of the contractless fallback. Any type
                    // here that one of them covers is read with that resolver's formatter, and all
                    // others are read by their public members.
                    case NetMsgId.SaveBlueprintRequest: message = MessagePackSerializer.Deserialize<SaveBlueprintRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SaveBlueprintResponse: message = MessagePackSerializer.Deserialize<SaveBlueprintResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.BuildShipFromBlueprintRequest: message = MessagePackSerializer.Deserialize<BuildShipFromBlueprintRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.BuildShipFromBlueprintResponse: message = MessagePackSerializer.Deserialize<BuildShipFromBlueprintResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.BlueprintDnaRequest: message = MessagePackSerializer.Deserialize<BlueprintDnaRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.BlueprintDnaResponse: message = MessagePackSerializer.Deserialize<BlueprintDnaResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GetManufactureSessionRequest: message = MessagePackSerializer.Deserialize<GetManufactureSessionRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GetManufactureSessionResponse: message = MessagePackSerializer.Deserialize<GetManufactureSessionResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.TradeNearbyPlayersRequest: message = MessagePackSerializer.Deserialize<TradeNearbyPlayersRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.TradeNearbyPlayersResponse: message = MessagePackSerializer.Deserialize<TradeNearbyPlayersResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.TradeInviteRequest: message = MessagePackSerializer.Deserialize<TradeInviteRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.TradeInviteNotify: message = MessagePackSerializer.Deserialize<TradeInviteNotify>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.TradeInviteReply: message = MessagePackSerializer.Deserialize<TradeInviteReply>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.TradeInviteDeniedNotify: message = MessagePackSerializer.Deserialize<TradeInviteDeniedNotify>(bodySpan.ToArray(), Options); break;
                    // Trade ids drop the Packet suffix that some of their types carry, as
                    // TradeSessionState does with TradeSessionStatePacket.
                    case NetMsgId.TradeSessionState: message = MessagePackSerializer.Deserialize<TradeSessionStatePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.TradeOfferUpdate: message = MessagePackSerializer.Deserialize<TradeOfferUpdatePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.TradeLockToggle: message = MessagePackSerializer.Deserialize<TradeLockTogglePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.TradeConfirm: message = MessagePackSerializer.Deserialize<TradeConfirmPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.TradeCancel: message = MessagePackSerializer.Deserialize<TradeCancelPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.LootBoxInteractRequest: message = MessagePackSerializer.Deserialize<LootBoxInteractRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.LootBoxInteractResponse: message = MessagePackSerializer.Deserialize<LootBoxInteractResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.LootBoxContentsGetRequest: message = MessagePackSerializer.Deserialize<LootBoxContentsGetRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.LootBoxContentsGetResponse: message = MessagePackSerializer.Deserialize<LootBoxContentsGetResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.DropTablesReloadRequest: message = MessagePackSerializer.Deserialize<DropTablesReloadRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.DropTablesReloadResponse: message = MessagePackSerializer.Deserialize<DropTablesReloadResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmDropTablesGetRequest: message = MessagePackSerializer.Deserialize<GmDropTablesGetRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmDropTablesGetResponse: message = MessagePackSerializer.Deserialize<GmDropTablesGetResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmDropTableSaveRequest: message = MessagePackSerializer.Deserialize<GmDropTableSaveRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmDropTableSaveResponse: message = MessagePackSerializer.Deserialize<GmDropTableSaveResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmDropTableDeleteRequest: message = MessagePackSerializer.Deserialize<GmDropTableDeleteRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmDropTableDeleteResponse: message = MessagePackSerializer.Deserialize<GmDropTableDeleteResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmEntityTemplatesGetRequest: message = MessagePackSerializer.Deserialize<GmEntityTemplatesGetRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmEntityTemplatesGetResponse: message = MessagePackSerializer.Deserialize<GmEntityTemplatesGetResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmEntityTemplateSaveRequest: message = MessagePackSerializer.Deserialize<GmEntityTemplateSaveRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmEntityTemplateSaveResponse: message = MessagePackSerializer.Deserialize<GmEntityTemplateSaveResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmEntityTemplateDeleteRequest: message = MessagePackSerializer.Deserialize<GmEntityTemplateDeleteRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmEntityTemplateDeleteResponse: message = MessagePackSerializer.Deserialize<GmEntityTemplateDeleteResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmEntitySpawnRequest: message = MessagePackSerializer.Deserialize<GmEntitySpawnRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmEntitySpawnResponse: message = MessagePackSerializer.Deserialize<GmEntitySpawnResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SpawnTriggerFiredRequest: message = MessagePackSerializer.Deserialize<SpawnTriggerFiredRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SpawnTriggerFiredResponse: message = MessagePackSerializer.Deserialize<SpawnTriggerFiredResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SpawnTriggerCatalogGetRequest: message = MessagePackSerializer.Deserialize<SpawnTriggerCatalogGetRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SpawnTriggerCatalogGetResponse: message = MessagePackSerializer.Deserialize<SpawnTriggerCatalogGetResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.ApplyShipModuleEditRequest: message = MessagePackSerializer.Deserialize<ApplyShipModuleEditRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.ApplyShipModuleEditResponse: message = MessagePackSerializer.Deserialize<ApplyShipModuleEditResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SubmitDesignRequest: message = MessagePackSerializer.Deserialize<SubmitDesignRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SubmitDesignResponse: message = MessagePackSerializer.Deserialize<SubmitDesignResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GetDesignFeedRequest: message = MessagePackSerializer.Deserialize<GetDesignFeedRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GetDesignFeedResponse: message = MessagePackSerializer.Deserialize<GetDesignFeedResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GetPlayerDesignsRequest: message = MessagePackSerializer.Deserialize<GetPlayerDesignsRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GetPlayerDesignsResponse: message = MessagePackSerializer.Deserialize<GetPlayerDesignsResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SavePlayerDesignRequest: message = MessagePackSerializer.Deserialize<SavePlayerDesignRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SavePlayerDesignResponse: message = MessagePackSerializer.Deserialize<SavePlayerDesignResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.DeletePlayerDesignRequest: message = MessagePackSerializer.Deserialize<DeletePlayerDesignRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.DeletePlayerDesignResponse: message = MessagePackSerializer.Deserialize<DeletePlayerDesignResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.VoteDesignRequest: message = MessagePackSerializer.Deserialize<VoteDesignRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.VoteDesignResponse: message = MessagePackSerializer.Deserialize<VoteDesignResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SaveFeedDesignRequest: message = MessagePackSerializer.Deserialize<SaveFeedDesignRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SaveFeedDesignResponse: message = MessagePackSerializer.Deserialize<SaveFeedDesignResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GetSavedDesignsRequest: message = MessagePackSerializer.Deserialize<GetSavedDesignsRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GetSavedDesignsResponse: message = MessagePackSerializer.Deserialize<GetSavedDesignsResponsePacket>(bodySpan.ToArray(), Options); break;
                    // RepairRequest and RepairResponse are not adjacent. The position of a case in
                    // the switch has no effect, since each id matches exactly one label.
                    case NetMsgId.RepairRequest: message = MessagePackSerializer.Deserialize<RepairRequestPacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.RequestRocketMagazines: message = MessagePackSerializer.Deserialize<RequestRocketMagazines>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.RocketMagazinesState: message = MessagePackSerializer.Deserialize<RocketMagazinesState>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.LoadModuleAmmoRequest: message = MessagePackSerializer.Deserialize<LoadModuleAmmoRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.RepairResponse: message = MessagePackSerializer.Deserialize<RepairResponsePacket>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.DeployCityAnchorRequest: message = MessagePackSerializer.Deserialize<DeployCityAnchorRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GetCityStateRequest: message = MessagePackSerializer.Deserialize<GetCityStateRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.CityStateResponse: message = MessagePackSerializer.Deserialize<CityStateResponse>(bodySpan.ToArray(), Options); break;
                    // NearbyCityState shares the CityStateResponse type with the case above, so
                    // handlers must branch on msgId to tell the two apart.
                    case NetMsgId.NearbyCityState: message = MessagePackSerializer.Deserialize<CityStateResponse>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.RenameCityRequest: message = MessagePackSerializer.Deserialize<RenameCityRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.SaveCityDnaRequest: message = MessagePackSerializer.Deserialize<SaveCityDnaRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.DynamicAsteroidSpawned: message = MessagePackSerializer.Deserialize<DynamicAsteroidSpawned>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.DynamicAsteroidRemoved: message = MessagePackSerializer.Deserialize<DynamicAsteroidRemoved>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmCreativeGiveItemRequest: message = MessagePackSerializer.Deserialize<GmCreativeGiveItemRequest>(bodySpan.ToArray(), Options); break;
                    case NetMsgId.GmCreativeGiveItemResponse: message = MessagePackSerializer.Deserialize<GmCreativeGiveItemResponse>(bodySpan.ToArray(), Options); break;
                    // Ids with no case return false without touching the console or OnDecodeError,
                    // unlike bodies that fail to parse.
                    default: return false;
                }
                // A body that deserializes to null, such as a MessagePack nil read into a class
                // type, counts as a failure even though nothing threw.
                return message != null;
            }
            catch (Exception e)
            {
                // Writes a one-line summary to standard output, which is separate from the Unity
                // log used in the static constructor.
                system.Console.WriteLine($"[PacketCodec] Decode Error for {msgId}: {e.Message}");
                // The callback gets the same text plus the stack trace. It runs inside the catch,
                // so an exception thrown by the handler escapes TryDecode instead of becoming a
                // false result.
                OnDecodeError?.Invoke($"[PacketCodec] Decode Error for {msgId}: {e.Message}\n{e.StackTrace}");
                // message is still null here because the failed assignment never completed.
                return false;
            }
        }
    }
}
