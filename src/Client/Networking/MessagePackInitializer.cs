/*
 * Builds one MessagePack resolver chain when the Unity player starts, stores it in
 * PacketCodec.Options, and then looks up formatters for a fixed set of message types, logging a
 * success line or an error for each. Initialize runs its body once because of a static flag: it
 * composes the resolvers, assigns the options and calls ValidateFormatters. ValidateFormatters
 * reads back through PacketCodec.Options and ends by calling ValidateCraftingFormatters. The
 * checks only write to the Unity log, so a missing formatter is reported but does not stop startup
 * or undo the assignment. The only state involved is the flag and the options object handed to
 * PacketCodec.
 */
using System;
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;
using UnityEngine;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Formatters.Resolvers;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// Holds no instance data. Its only effect outside itself is the assignment to
    /// PacketCodec.Options; everything else it does is write to the Unity log.
    /// </summary>
    public static class MessagePackInitializer
    {
        /// <summary>
        /// Set to true before the resolver is built, so a second call returns at once even if the
        /// first call threw partway through. Nothing in this class resets it, so the options are
        /// configured at most once by this class.
        /// </summary>
        static bool _initialized;

        /// <summary>
        /// Unity calls a method with this attribute during startup. BeforeSceneLoad runs it after
        /// the first scene is loaded into memory but before its objects' Awake, so scene scripts
        /// that encode or decode packets in Awake already find PacketCodec.Options assigned.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Initialize()
        {
            // Guards against a second run, whether it comes from Unity's startup hook or from a
            // direct call to this public method.
            if (_initialized)
            {
                // A repeat call logs nothing and leaves the options set by the first call
                // untouched.
                return;
            }
            _initialized = true;

            // Including Application.platform lets a player log show which platform ran the setup,
            // which matters because the later error messages single out WebGL and IL2CPP builds.
            Debug.Log($"[MessagePackInitializer] STARTING INITIALIZATION for Platform: {Application.platform}");
            
            // Order matters: the composite asks each resolver in turn and uses the first formatter
            // that is not null, so the packet-specific resolvers take precedence over
            // BradaZoResolver, the built-in, attribute and contractless resolvers. A new packet
            // resolver placed after ContractlessStandardResolver would never be reached for types
            // the contractless resolver can handle.
            IFormatterResolver resolver = CompositeResolver.Create(
                AuthPacketResolver.Instance,
                ConsumeItemPacketResolver.Instance,
                ConnectAcceptResolver.Instance,
                UpdateShipVisualsPacketResolver.Instance,
                ShipStatsSnapshotResolver.Instance,
                ThermalPacketResolver.Instance,
                UninstallModulePacketResolver.Instance,
                StorePacketResolver.Instance,
                RocketPacketResolver.Instance,
                CraftingPacketResolver.Instance,
                GmControlPacketResolver.Instance,
                SpawnTriggerPacketResolver.Instance,
                LootBoxPacketResolver.Instance,
                BlueprintPacketResolver.Instance,
                AccountShipPacketResolver.Instance,
                FleetFeedPacketResolver.Instance,
                RepairPacketResolver.Instance,
                RocketMagazinePacketResolver.Instance,
                CityBuilderPacketResolver.Instance,
                DynamicAsteroidPacketResolver.Instance,
                GmUpdateStatusPacketResolver.Instance,
                GmServerSettingsPacketResolver.Instance,
                BradaZoResolver.Instance,
                BuiltinResolver.Instance,
                AttributeFormatterResolver.Instance,
                ContractlessStandardResolver.Instance   // runtime JIT fallback
            );

            // WithResolver returns a new options object and leaves
            // MessagePackSerializerOptions.Standard unchanged. The shared Standard instance keeps
            // its default resolver, while PacketCodec gets Standard's other settings plus this
            // chain.
            PacketCodec.Options = MessagePackSerializerOptions.Standard
                .WithResolver(resolver);

            // resolver.GetType().Name is the name of the composite type that
            // CompositeResolver.Create returned, not of any packet resolver inside it. This line
            // therefore confirms that the assignment happened, not what the chain contains.
            Debug.Log($"[MessagePackInitializer] Packet codec resolver configured ({resolver.GetType().Name})");

            // Must come after the assignment above. The checks read PacketCodec.Options.Resolver
            // rather than the local variable, so they test the resolver the codec will actually
            // use.
            ValidateFormatters();
        }

        /// <summary>Surface missing formatters early.</summary>
        static void ValidateFormatters()
        {
            // Everything below, including ValidateCraftingFormatters, sits in one try block. If
            // any GetFormatter call throws, the checks after it are skipped and only the exception
            // message is logged. Initialize still returns normally with the options already
            // assigned.
            try
            {
                // GetFormatter yields null when no resolver in the chain produces a formatter for
                // the type, and that null is what each test below detects. ConnectHello is checked
                // first, and it is the only type whose absence ends validation early.
                var connectFormatter = PacketCodec.Options.Resolver.GetFormatter<ConnectHello>();
                if (connectFormatter == null)
                {
                    Debug.LogError("[MessagePackInitializer] CRITICAL FAILURE: No formatter found for ConnectHello! WebGL Connection will fail.");
                    // Returning here skips every later check, the crafting checks and the closing
                    // resolver log. A log that shows this error and nothing after it means the
                    // other types were never tested, not that they passed.
                    return;
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] Success: Found formatter for ConnectHello: {connectFormatter.GetType().Name}");
                }
                // Most checks from here follow one pattern: a null result logs an error naming the
                // feature that depends on the type, and otherwise the formatter's concrete type
                // name is logged, showing which formatter class the chain returned. None of these
                // checks return, so one missing type does not hide the others.
                IMessagePackFormatter<UpdateShipVisualsPacket> shipVisualsFmt =
                    PacketCodec.Options.Resolver.GetFormatter<UpdateShipVisualsPacket>();
                if (shipVisualsFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for UpdateShipVisualsPacket — ship modules may not sync on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] UpdateShipVisualsPacket formatter: {shipVisualsFmt.GetType().Name}");
                }
                IMessagePackFormatter<ConnectAccept> connectAcceptFmt =
                    PacketCodec.Options.Resolver.GetFormatter<ConnectAccept>();
                if (connectAcceptFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for ConnectAccept — ship modules will not load on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] ConnectAccept formatter: {connectAcceptFmt.GetType().Name}");
                }
                IMessagePackFormatter<DynamicAsteroidSpawned> dynAsteroidFmt =
                    PacketCodec.Options.Resolver.GetFormatter<DynamicAsteroidSpawned>();
                if (dynAsteroidFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for DynamicAsteroidSpawned — event-spawned asteroids will not appear on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] DynamicAsteroidSpawned formatter: {dynAsteroidFmt.GetType().Name}");
                }
                IMessagePackFormatter<ShipStatsSnapshot> shipStatsFmt =
                    PacketCodec.Options.Resolver.GetFormatter<ShipStatsSnapshot>();
                if (shipStatsFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for ShipStatsSnapshot — stats will stay zero on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] ShipStatsSnapshot formatter: {shipStatsFmt.GetType().Name}");
                }
                IMessagePackFormatter<RocketMagazinesState> rocketFmt =
                    PacketCodec.Options.Resolver.GetFormatter<RocketMagazinesState>();
                if (rocketFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for RocketMagazinesState — the action bar will show full magazines on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] RocketMagazinesState formatter: {rocketFmt.GetType().Name}");
                }
                IMessagePackFormatter<CityStateResponse> cityFmt =
                    PacketCodec.Options.Resolver.GetFormatter<CityStateResponse>();
                if (cityFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for CityStateResponse — city builder will fail on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] CityStateResponse formatter: {cityFmt.GetType().Name}");
                }
                // The two city requests are tested inline without keeping the formatter, so they
                // produce a log line only when the formatter is absent.
                if (PacketCodec.Options.Resolver.GetFormatter<RenameCityRequest>() == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for RenameCityRequest — city rename will fail on WebGL.");
                }
                if (PacketCodec.Options.Resolver.GetFormatter<SaveCityDnaRequest>() == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for SaveCityDnaRequest — city construction save will fail on WebGL.");
                }
                IMessagePackFormatter<EntityState> entityFmt =
                    PacketCodec.Options.Resolver.GetFormatter<EntityState>();
                if (entityFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for EntityState — player names and GM entity fields will not sync.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] EntityState formatter: {entityFmt.GetType().Name}");
                }
                // RocketLaunch and RocketDetonate get their own lookups even though
                // RocketMagazinesState was checked above, because finding a formatter for one type
                // does not imply that the chain has one for another.
                IMessagePackFormatter<RocketLaunch> rocketLaunchFmt =
                    PacketCodec.Options.Resolver.GetFormatter<RocketLaunch>();
                if (rocketLaunchFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for RocketLaunch — rockets will be invisible in IL2CPP builds.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] RocketLaunch formatter: {rocketLaunchFmt.GetType().Name}");
                }
                IMessagePackFormatter<RocketDetonate> rocketDetonateFmt =
                    PacketCodec.Options.Resolver.GetFormatter<RocketDetonate>();
                if (rocketDetonateFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for RocketDetonate — rocket explosions will never appear in IL2CPP builds.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] RocketDetonate formatter: {rocketDetonateFmt.GetType().Name}");
                }
                // WorldSnapshot is marked CRITICAL in its message, but unlike ConnectHello, a null
                // here does not stop the checks that follow.
                IMessagePackFormatter<WorldSnapshot> worldSnapFmt =
                    PacketCodec.Options.Resolver.GetFormatter<WorldSnapshot>();
                if (worldSnapFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] CRITICAL: No formatter for WorldSnapshot — ship will never spawn in IL2CPP builds!");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] WorldSnapshot formatter: {worldSnapFmt.GetType().Name}");
                }
                // ConnectHello is looked up again here so that it is judged together with the
                // other nine authentication types in a single test.
                IMessagePackFormatter<ConnectHello> connHelloFmt =
                    PacketCodec.Options.Resolver.GetFormatter<ConnectHello>();
                IMessagePackFormatter<CheckUsernameRequest> chkFmt =
                    PacketCodec.Options.Resolver.GetFormatter<CheckUsernameRequest>();
                IMessagePackFormatter<CheckUsernameResponse> chkResFmt =
                    PacketCodec.Options.Resolver.GetFormatter<CheckUsernameResponse>();
                IMessagePackFormatter<LoginRequest> loginReqFmt =
                    PacketCodec.Options.Resolver.GetFormatter<LoginRequest>();
                IMessagePackFormatter<RegisterRequest> regReqFmt =
                    PacketCodec.Options.Resolver.GetFormatter<RegisterRequest>();
                IMessagePackFormatter<RegisterConfirmRequest> regCfmFmt =
                    PacketCodec.Options.Resolver.GetFormatter<RegisterConfirmRequest>();
                IMessagePackFormatter<AuthSuccess> authSucFmt =
                    PacketCodec.Options.Resolver.GetFormatter<AuthSuccess>();
                IMessagePackFormatter<AuthFailure> authFailFmt =
                    PacketCodec.Options.Resolver.GetFormatter<AuthFailure>();
                IMessagePackFormatter<RefreshRequest> refReqFmt =
                    PacketCodec.Options.Resolver.GetFormatter<RefreshRequest>();
                IMessagePackFormatter<RefreshSuccess> refResFmt =
                    PacketCodec.Options.Resolver.GetFormatter<RefreshSuccess>();
                // One combined condition covers all ten types, so the error cannot say which one
                // is absent. For example, if only RefreshSuccess had no formatter, the log would
                // show just this generic message, and a per-type lookup would be needed to find
                // it.
                if (connHelloFmt == null || chkFmt == null || chkResFmt == null ||
                    loginReqFmt == null || regReqFmt == null || regCfmFmt == null ||
                    authSucFmt == null || authFailFmt == null ||
                    refReqFmt == null || refResFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] CRITICAL: Auth message formatters missing! Add missing types to AuthPacketResolver.");
                }
                else
                {
                    // This success line lists message names rather than the formatter type names
                    // that the single-type checks print.
                    Debug.Log("[MessagePackInitializer] Auth formatters OK: ConnectHello, CheckUsername, Login, Register, RegisterConfirm, AuthSuccess, AuthFailure, Refresh");
                }
                // GM store catalog response
                IMessagePackFormatter<GmStoreCatalogGetResponse> gmCatFmt =
                    PacketCodec.Options.Resolver.GetFormatter<GmStoreCatalogGetResponse>();
                if (gmCatFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for GmStoreCatalogGetResponse — GM catalog will not load on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] GmStoreCatalogGetResponse formatter: {gmCatFmt.GetType().Name}");
                }
                IMessagePackFormatter<GmCheatsResponse> gmCheatsFmt =
                    PacketCodec.Options.Resolver.GetFormatter<GmCheatsResponse>();
                if (gmCheatsFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for GmCheatsResponse — GM cheats tab will not sync on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] GmCheatsResponse formatter: {gmCheatsFmt.GetType().Name}");
                }
                IMessagePackFormatter<GmEntityTemplatesGetResponse> gmEntFmt =
                    PacketCodec.Options.Resolver.GetFormatter<GmEntityTemplatesGetResponse>();
                if (gmEntFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for GmEntityTemplatesGetResponse — GM Entities tab list will stay empty on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] GmEntityTemplatesGetResponse formatter: {gmEntFmt.GetType().Name}");
                }
                IMessagePackFormatter<SpawnTriggerFiredResponse> stFiredFmt =
                    PacketCodec.Options.Resolver.GetFormatter<SpawnTriggerFiredResponse>();
                if (stFiredFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for SpawnTriggerFiredResponse — spawn triggers will not sync on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] SpawnTriggerFiredResponse formatter: {stFiredFmt.GetType().Name}");
                }
                // Repair packets.
                IMessagePackFormatter<RepairRequestPacket> repairReqFmt =
                    PacketCodec.Options.Resolver.GetFormatter<RepairRequestPacket>();
                if (repairReqFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for RepairRequestPacket — repair will fail on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] RepairRequestPacket formatter: {repairReqFmt.GetType().Name}");
                }
                IMessagePackFormatter<RepairResponsePacket> repairRspFmt =
                    PacketCodec.Options.Resolver.GetFormatter<RepairResponsePacket>();
                if (repairRspFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for RepairResponsePacket — repair will fail on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] RepairResponsePacket formatter: {repairRspFmt.GetType().Name}");
                }
                // Blueprint / account-ship packets.
                IMessagePackFormatter<GetDesignFeedResponsePacket> feedRspFmt =
                    PacketCodec.Options.Resolver.GetFormatter<GetDesignFeedResponsePacket>();
                if (feedRspFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for GetDesignFeedResponsePacket — Fleet Feed will fail on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] GetDesignFeedResponsePacket formatter: {feedRspFmt.GetType().Name}");
                }
                IMessagePackFormatter<SaveBlueprintRequestPacket> bpSaveFmt =
                    PacketCodec.Options.Resolver.GetFormatter<SaveBlueprintRequestPacket>();
                if (bpSaveFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for SaveBlueprintRequestPacket — hangar blueprint save will fail on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] SaveBlueprintRequestPacket formatter: {bpSaveFmt.GetType().Name}");
                }
                IMessagePackFormatter<CreateAccountShipRequestPacket> acctShipReqFmt =
                    PacketCodec.Options.Resolver.GetFormatter<CreateAccountShipRequestPacket>();
                if (acctShipReqFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for CreateAccountShipRequestPacket — hangar new ship will fail.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] CreateAccountShipRequestPacket formatter: {acctShipReqFmt.GetType().Name}");
                }
                IMessagePackFormatter<AccountShipListResponsePacket> acctShipRspFmt =
                    PacketCodec.Options.Resolver.GetFormatter<AccountShipListResponsePacket>();
                if (acctShipRspFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for AccountShipListResponsePacket — My ships list will fail.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] AccountShipListResponsePacket formatter: {acctShipRspFmt.GetType().Name}");
                }
                IMessagePackFormatter<SellStoreItemPacket> sellFmt =
                    PacketCodec.Options.Resolver.GetFormatter<SellStoreItemPacket>();
                if (sellFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for SellStoreItemPacket — store sell will fail.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] SellStoreItemPacket formatter: {sellFmt.GetType().Name}");
                }
                IMessagePackFormatter<GmCreativeGiveItemResponse> gfgFmt =
                    PacketCodec.Options.Resolver.GetFormatter<GmCreativeGiveItemResponse>();
                if (gfgFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for GmCreativeGiveItemResponse — Creative Panel give will fail on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] GmCreativeGiveItemResponse formatter: {gfgFmt.GetType().Name}");
                }
                IMessagePackFormatter<GmUpdateStatusResponse> gmUpdFmt =
                    PacketCodec.Options.Resolver.GetFormatter<GmUpdateStatusResponse>();
                if (gmUpdFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for GmUpdateStatusResponse — the admin panel's Updates tab will fail on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] GmUpdateStatusResponse formatter: {gmUpdFmt.GetType().Name}");
                }
                IMessagePackFormatter<GmServerSettingsResponse> gmSetFmt =
                    PacketCodec.Options.Resolver.GetFormatter<GmServerSettingsResponse>();
                if (gmSetFmt == null)
                {
                    Debug.LogError("[MessagePackInitializer] No formatter for GmServerSettingsResponse — the admin panel's Server Settings tab will fail on WebGL.");
                }
                else
                {
                    Debug.Log($"[MessagePackInitializer] GmServerSettingsResponse formatter: {gmSetFmt.GetType().Name}");
                }
                // Called inside the try block, so an exception in the crafting checks is caught by
                // the same handler. It runs only when the ConnectHello check passed.
                ValidateCraftingFormatters();

                // Reached only when no exception occurred and ConnectHello resolved, so the
                // presence of this line in the log marks a full pass through every check above.
                Debug.Log($"[MessagePackInitializer] Using resolver: {PacketCodec.Options.Resolver.GetType().Name}");
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged, without the exception type or stack trace, and
                // nothing is rethrown. PacketCodec.Options keeps the resolver assigned in
                // Initialize.
                Debug.LogError($"[MessagePackInitializer] Initialization validation failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks four crafting and research message types with the same pattern of an error on
        /// null and a type-name log otherwise. It has no try block of its own and relies on its
        /// caller's handler, so an exception from a lookup here propagates to whoever calls it.
        /// </summary>
        static void ValidateCraftingFormatters()
        {
            // Request and response types are looked up one by one, so a log can show a request
            // formatter found while its response formatter is absent.
            IMessagePackFormatter<CraftingStateRequest> craftReq =
                PacketCodec.Options.Resolver.GetFormatter<CraftingStateRequest>();
            if (craftReq == null)
            {
                Debug.LogError("[MessagePackInitializer] No formatter for CraftingStateRequest — crafting window open will fail on WebGL.");
            }
            else
            {
                Debug.Log($"[MessagePackInitializer] CraftingStateRequest formatter: {craftReq.GetType().Name}");
            }

            IMessagePackFormatter<CraftingStatePacket> craftState =
                PacketCodec.Options.Resolver.GetFormatter<CraftingStatePacket>();
            if (craftState == null)
            {
                Debug.LogError("[MessagePackInitializer] No formatter for CraftingStatePacket — crafting window will fail on WebGL.");
            }
            else
            {
                Debug.Log($"[MessagePackInitializer] CraftingStatePacket formatter: {craftState.GetType().Name}");
            }

            IMessagePackFormatter<ResearchStartRequest> researchReq =
                PacketCodec.Options.Resolver.GetFormatter<ResearchStartRequest>();
            if (researchReq == null)
            {
                Debug.LogError("[MessagePackInitializer] No formatter for ResearchStartRequest — module research will fail on WebGL.");
            }
            else
            {
                Debug.Log($"[MessagePackInitializer] ResearchStartRequest formatter: {researchReq.GetType().Name}");
            }

            IMessagePackFormatter<ResearchStartResponse> researchRsp =
                PacketCodec.Options.Resolver.GetFormatter<ResearchStartResponse>();
            if (researchRsp == null)
            {
                Debug.LogError("[MessagePackInitializer] No formatter for ResearchStartResponse — module research will fail on WebGL.");
            }
            else
            {
                Debug.Log($"[MessagePackInitializer] ResearchStartResponse formatter: {researchRsp.GetType().Name}");
            }
        }
    }
}
