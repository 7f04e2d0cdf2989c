/*
 * Maps a runtime Type to a newly built MessagePack formatter for the protocol's message, item and
 * vector types and the collections built from them. The static constructor fills lookup once,
 * pairing each supported Type with an integer key from 0 to 136. GetFormatter finds the key for
 * the requested Type, and a switch on that key constructs the matching formatter. Lookup is by
 * exact Type, so the two tables must stay in step: each Type in lookup needs a case with the same
 * number, and a case can only be reached through a lookup entry. An unregistered Type and the four
 * keys whose case returns null both produce null.
 */
using System;
using System.Collections.Generic;

namespace VelteDor.Shared.Protocol.Formatters.Resolvers
{
    /// <summary>
    /// Holds no instance state; the only shared state is the static lookup table. Because the class
    /// declares an explicit static constructor, the runtime runs it before the first access to a
    /// static member, so GetFormatter never sees a half-filled table. After that constructor,
    /// nothing in this class writes to lookup, so GetFormatter only reads it.
    /// </summary>
    internal static class BradaZoResolverGetFormatterHelper
    {
        /// <summary>
        /// Maps each supported Type to the case number used by GetFormatter's switch. The field is
        /// private, so only GetFormatter reads these numbers. Renumbering an entry and its case
        /// together therefore changes no result. readonly stops the reference from being replaced
        /// after the static constructor, but it does not freeze the dictionary's contents.
        /// </summary>
        private static readonly Dictionary<Type, int> lookup;

        /// <summary>
        /// Returns a new formatter instance on every successful call and caches nothing, so two
        /// calls for the same Type give two distinct objects. The return type is object because the
        /// formatters have unrelated generic types, so the caller must cast the result to the
        /// formatter type that fits the Type it passed. Example: t =
        /// typeof(List&lt;ItemInstance&gt;) finds key 4 and returns a new
        /// ListFormatter&lt;ItemInstance&gt;, while t = typeof(List&lt;int&gt;) is not in lookup
        /// and returns null.
        /// </summary>
        internal static object GetFormatter(Type t)
        {
            
            int key;
            // Dictionary.TryGetValue throws ArgumentNullException when t is null, so a null Type
            // raises an exception rather than returning null. Matching uses Type equality, with no
            // base-type, interface or open-generic fallback. For example,
            // typeof(Dictionary<string, double>) misses even though Dictionary<string, float> is
            // registered, and so does typeof(IDictionary<string, string>); both return null here
            // without reaching the switch.
            if (!lookup.TryGetValue(t, out key)) return null;

            // Every key from 0 through 136 in lookup has a case below, so default is reached only
            // if the two tables drift apart. A key added to lookup without a case would silently
            // return null. A case added without a lookup entry would never run.
            switch (key)
            {
                // Keys 0 to 2 cover string-keyed dictionaries with float, int and string values.
                // MessagePack's DictionaryFormatter writes a map and asks the resolver in the
                // serializer options for the key and value formatters. string, float and int are
                // not in lookup, so those parts must be served by another resolver.
                case 0: return new MessagePack.Formatters.DictionaryFormatter<System.String, System.Single>();
                case 1: return new MessagePack.Formatters.DictionaryFormatter<System.String, System.Int32>();
                case 2: return new MessagePack.Formatters.DictionaryFormatter<System.String, System.String>();
                // Keys 3 through 12 are List<T> formatters. MessagePack's ListFormatter<T>
                // serializes each element with the formatter the options' resolver returns for T,
                // so each list depends on its element type also being resolvable. For example,
                // List<ItemDefinition> at key 3 relies on ItemDefinition at key 26, and
                // List<TradePlayerDto> at key 11 relies on TradePlayerDto at key 127.
                case 3: return new MessagePack.Formatters.ListFormatter<VelteDor.Shared.Items.ItemDefinition>();
                case 4: return new MessagePack.Formatters.ListFormatter<VelteDor.Shared.Items.ItemInstance>();
                case 5: return new MessagePack.Formatters.ListFormatter<VelteDor.Shared.Protocol.Messages.AsteroidData>();
                // The element type FeedbackSummaryDto is key 45, whose case returns null. Its
                // elements are therefore written by whatever formatter the resolver in use
                // supplies for that type from outside this table, not by a generated formatter
                // here.
                case 6: return new MessagePack.Formatters.ListFormatter<VelteDor.Shared.Protocol.Messages.FeedbackSummaryDto>();
                case 7: return new MessagePack.Formatters.ListFormatter<VelteDor.Shared.Protocol.Messages.GmUserSearchResultDto>();
                case 8: return new MessagePack.Formatters.ListFormatter<VelteDor.Shared.Protocol.Messages.ServiceAreaDto>();
                case 9: return new MessagePack.Formatters.ListFormatter<VelteDor.Shared.Protocol.Messages.StoreListingDto>();
                case 10: return new MessagePack.Formatters.ListFormatter<VelteDor.Shared.Protocol.Messages.TradeOfferItemDto>();
                case 11: return new MessagePack.Formatters.ListFormatter<VelteDor.Shared.Protocol.Messages.TradePlayerDto>();
                // Key 12 needs no entry for string itself, and string is not in lookup, so the
                // formatter for each string element must come from another resolver.
                case 12: return new MessagePack.Formatters.ListFormatter<System.String>();
                // Key 13 uses ArrayFormatter for the plain array EntityState[], and its elements
                // rely on EntityState at key 60. The array Type and its element Type are separate
                // lookup entries, so registering one does not register the other, and
                // List<EntityState> would miss entirely.
                case 13: return new MessagePack.Formatters.ArrayFormatter<VelteDor.Shared.Protocol.Messages.EntityState>();
                // Key 14 covers Vec3f? (Nullable<Vec3f>), which is a different Type from Vec3f.
                // MessagePack's NullableFormatter writes nil when there is no value and otherwise
                // delegates to the formatter for Vec3f, which is key 135 here. A value that is
                // present is therefore written exactly as a bare Vec3f would be.
                case 14: return new MessagePack.Formatters.NullableFormatter<Vec3f>();
                // Key 15 is the array form, and each element again goes through the Vec3f
                // formatter at key 135. An empty array produces no element writes, so it does not
                // depend on that formatter at all.
                case 15: return new MessagePack.Formatters.ArrayFormatter<Vec3f>();
                // Keys 16 through 25 return formatters from the Formatters.Formatters namespace
                // tree, which repeats the full namespace of the target type inside it. For
                // example, ThermalState in VelteDor.Shared.Gameplay gets
                // VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Gameplay.ThermalStateFormatter.
                // Each case is a bare new() call, so every formatter named here needs a
                // parameterless constructor that this class can access.
                case 16: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Gameplay.ThermalStateFormatter();
                case 17: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Items.ItemSubtypeFormatter();
                case 18: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Items.ItemTypeFormatter();
                case 19: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.EntityFlagsFormatter();
                case 20: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.GmCheatFlagsFormatter();
                case 21: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.InputButtonsFormatter();
                case 22: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.GmUserActionTypeFormatter();
                case 23: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ReliableEventTypeFormatter();
                case 24: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.ShipActionErrorFormatter();
                case 25: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.ShipActionTypeFormatter();
                // Keys 26 through 28 cover item types. ItemDefinition and ItemInstance at 26 and
                // 27 also serve as the element formatters that the lists at keys 3 and 4 reach
                // through the resolver.
                case 26: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Items.ItemDefinitionFormatter();
                case 27: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Items.ItemInstanceFormatter();
                case 28: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Items.ModuleStatsFormatter();
                // After the four null cases, keys 48 through 60 return to generated formatters.
                // From key 48 to key 136, every case except 61 through 70 uses the
                // Formatters.Formatters namespace tree.
                case 29: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ActionGrantedFormatter();
                case 30: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ActivityStateApprovalFormatter();
                case 31: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ActivityStateRequestFormatter();
                case 32: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.AsteroidDataFormatter();
                case 33: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.AsteroidFieldFormatter();
                case 34: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.AuthFailureFormatter();
                case 35: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.AuthSuccessFormatter();
                case 36: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.BarrelExitSyncFormatter();
                case 37: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.FeedbackDetailRequestFormatter();
                case 38: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.FeedbackDetailResponseFormatter();
                case 39: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.FeedbackListRequestFormatter();
                case 40: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.FeedbackListResponseFormatter();
                case 41: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.FeedbackMarkReadRequestFormatter();
                case 42: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.FeedbackMarkReadResponseFormatter();
                case 43: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.FeedbackSubmitRequestFormatter();
                // Keys 44 through 47 belong to FeedbackSubmitResponse, FeedbackSummaryDto,
                // FeedbackUnreadCountRequest and FeedbackUnreadCountResponse. For these four, the
                // caller sees exactly the same null result as for a Type that is missing from
                // lookup, so it cannot tell the two situations apart.
                case 44: return null; // no generated formatter: the attribute resolvers later in the chain serve it
                case 45: return null; // no generated formatter: the attribute resolvers later in the chain serve it
                case 46: return null; // no generated formatter: the attribute resolvers later in the chain serve it
                case 47: return null; // no generated formatter: the attribute resolvers later in the chain serve it
                case 48: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.BlueprintDnaRequestPacketFormatter();
                case 49: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.BlueprintDnaResponsePacketFormatter();
                case 50: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.BuildShipFromBlueprintRequestPacketFormatter();
                case 51: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.BuildShipFromBlueprintResponsePacketFormatter();
                case 52: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.CheckUsernameRequestFormatter();
                case 53: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.CheckUsernameResponseFormatter();
                case 54: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ConnectAcceptFormatter();
                case 55: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ConnectHelloFormatter();
                case 56: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ConsoleCommandPacketFormatter();
                case 57: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ConsoleResponsePacketFormatter();
                case 58: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ConsumeItemPacketFormatter();
                case 59: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.DisconnectNotifyFormatter();
                // EntityState serves both direct EntityState values and, through the resolver, the
                // elements of the EntityState[] at key 13.
                case 60: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.EntityStateFormatter();
                // Keys 61 through 70 name their formatters with a global:: prefix, which makes the
                // compiler resolve the name from the root namespace instead of first searching
                // outward from this namespace. The namespace written in each of these cases must
                // match where that formatter class is declared. Moving or renaming one of those
                // classes therefore means editing its case here as well.
                case 61: return new global::VelteDor.Client.Networking.GmCheatsGetRequestFormatter();
                case 62: return new global::VelteDor.Client.Networking.GmCheatsResponseFormatter();
                case 63: return new global::VelteDor.Client.Networking.GmCheatsSetRequestFormatter();
                case 64: return new global::VelteDor.Client.Networking.GmStoreCatalogAddRequestFormatter();
                case 65: return new global::VelteDor.Shared.Protocol.Messages.GmStoreCatalogGetRequestFormatter();
                case 66: return new global::VelteDor.Client.Networking.GmStoreCatalogGetResponseFormatter();
                case 67: return new global::VelteDor.Client.Networking.GmStoreCatalogMutateResponseFormatter();
                case 68: return new global::VelteDor.Client.Networking.GmStoreCatalogRemoveRequestFormatter();
                case 69: return new global::VelteDor.Client.Networking.GmStructureDespawnRequestFormatter();
                case 70: return new global::VelteDor.Client.Networking.GmStructureDespawnResponseFormatter();
                // Key 71 goes back to the Formatters.Formatters tree without the global:: prefix.
                // That name resolves by searching outward from
                // VelteDor.Shared.Protocol.Formatters.Resolvers until the leading VelteDor is
                // found.
                case 71: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.GmStructureSpawnRequestFormatter();
                case 72: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.GmStructureSpawnResponseFormatter();
                case 73: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.GmUserActionRequestFormatter();
                case 74: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.GmUserActionResponseFormatter();
                case 75: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.GmUserSearchRequestFormatter();
                case 76: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.GmUserSearchResponseFormatter();
                case 77: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.GmUserSearchResultDtoFormatter();
                case 78: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.InputCmdFormatter();
                case 79: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.InventoryMovePacketFormatter();
                case 80: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.InventoryPacketFormatter();
                case 81: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ItemDefinitionsListFormatter();
                case 82: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.LoginRequestFormatter();
                case 83: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.PingFormatter();
                case 84: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.PlayerDestructionEventFormatter();
                case 85: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.PlayerReconstructAckFormatter();
                case 86: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.PlayerReconstructRequestFormatter();
                case 87: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.PongFormatter();
                case 88: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.PurchaseStoragePacketFormatter();
                case 89: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.PurchaseStoreItemPacketFormatter();
                case 90: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.PurchaseStoreItemResultFormatter();
                case 91: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.RefreshRequestFormatter();
                case 92: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.RefreshSuccessFormatter();
                case 93: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.RegisterRequestFormatter();
                case 94: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ReliableEventFormatter();
                case 95: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.RequestActionFormatter();
                case 96: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.RequestInventoryPacketFormatter();
                case 97: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.RequestItemDefinitionsFormatter();
                case 98: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.RequestStorageIdFormatter();
                case 99: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.SaveBlueprintRequestPacketFormatter();
                case 100: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.SaveBlueprintResponsePacketFormatter();
                case 101: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.SectorJumpAckFormatter();
                case 102: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.SectorJumpRequestFormatter();
                case 103: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.SectorServiceAreasPacketFormatter();
                case 104: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.SectorServiceAreasRequestFormatter();
                case 105: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ServiceAreaDtoFormatter();
                case 106: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ServiceProviderInfoFormatter();
                case 107: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ServiceProviderRequestFormatter();
                case 108: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ShipActionRequestFormatter();
                case 109: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ShipActionResultFormatter();
                case 110: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ShipStatsSnapshotFormatter();
                case 111: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.StorageIdAssignedFormatter();
                case 112: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.StorageRenameRequestPacketFormatter();
                case 113: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.StoreCatalogRequestFormatter();
                case 114: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.StoreCatalogResponseFormatter();
                case 115: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.StoreListingDtoFormatter();
                case 116: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.TradeCancelPacketFormatter();
                case 117: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.TradeConfirmPacketFormatter();
                case 118: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.TradeInviteDeniedNotifyFormatter();
                case 119: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.TradeInviteNotifyFormatter();
                case 120: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.TradeInviteReplyFormatter();
                case 121: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.TradeInviteRequestFormatter();
                case 122: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.TradeLockTogglePacketFormatter();
                case 123: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.TradeNearbyPlayersRequestFormatter();
                case 124: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.TradeNearbyPlayersResponseFormatter();
                case 125: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.TradeOfferItemDtoFormatter();
                case 126: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.TradeOfferUpdatePacketFormatter();
                case 127: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.TradePlayerDtoFormatter();
                case 128: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.TradeSessionStatePacketFormatter();
                case 129: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.UnderAttackNotifyFormatter();
                case 130: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.UninstallModulePacketFormatter();
                case 131: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.UpdateShipVisualsPacketFormatter();
                case 132: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.WeaponShotBroadcastFormatter();
                case 133: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.WorldSnapshotFormatter();
                // Keys 134 and 135 are Quatf and Vec3f from VelteDor.Shared.Protocol. Vec3f at 135
                // is the Type that the Nullable and array formatters at keys 14 and 15 delegate to
                // for each present value or element. Removing it would break those two keys unless
                // another resolver supplies a Vec3f formatter.
                case 134: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.QuatfFormatter();
                case 135: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Vec3fFormatter();
                // Key 136 comes after 135 in the switch but sits beside RegisterRequest in the
                // initializer, which is harmless because lookups do not depend on position. A new
                // Type can take the next free number, 137, as long as it gets both a lookup entry
                // and a case with that same number.
                case 136: return new VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.RegisterConfirmRequestFormatter();
                // Reached only when lookup holds a key with no case. With keys 0 through 136 all
                // handled, no current entry lands here. Returning null rather than throwing means
                // such a drift would show up as a missing formatter rather than as an exception.
                default: return null;
            }
        }

        /// <summary>
        /// Runs once, before the first access to any static member of this class. If an entry
        /// throws here, for example because the same Type is added twice, the runtime raises
        /// TypeInitializationException, and every later call to GetFormatter fails with that same
        /// exception for the rest of the process. Each typeof here also requires the named type to
        /// load, so a type that cannot load fails in the same way.
        /// </summary>
        static BradaZoResolverGetFormatterHelper()
        {
            // The number passed here is only the starting capacity. The dictionary grows as the
            // 137 entries, keys 0 through 136, are added, so this value does not limit how many
            // types can be registered. The unqualified Vec3f in the entries for keys 14 and 15
            // resolves through the enclosing namespace VelteDor.Shared.Protocol, so it
            // is the same type as the fully qualified Vec3f at key 135. Adding the same Type twice
            // in this initializer throws ArgumentException. The order of the entries does not
            // matter for lookups.
            lookup = new Dictionary<Type, int>(136)
            {
                {typeof(System.Collections.Generic.Dictionary<System.String, System.Single>), 0 },
                {typeof(System.Collections.Generic.Dictionary<System.String, System.Int32>), 1 },
                {typeof(System.Collections.Generic.Dictionary<System.String, System.String>), 2 },
                {typeof(System.Collections.Generic.List<VelteDor.Shared.Items.ItemDefinition>), 3 },
                {typeof(System.Collections.Generic.List<VelteDor.Shared.Items.ItemInstance>), 4 },
                {typeof(System.Collections.Generic.List<VelteDor.Shared.Protocol.Messages.AsteroidData>), 5 },
                {typeof(System.Collections.Generic.List<VelteDor.Shared.Protocol.Messages.FeedbackSummaryDto>), 6 },
                {typeof(System.Collections.Generic.List<VelteDor.Shared.Protocol.Messages.GmUserSearchResultDto>), 7 },
                {typeof(System.Collections.Generic.List<VelteDor.Shared.Protocol.Messages.ServiceAreaDto>), 8 },
                {typeof(System.Collections.Generic.List<VelteDor.Shared.Protocol.Messages.StoreListingDto>), 9 },
                {typeof(System.Collections.Generic.List<VelteDor.Shared.Protocol.Messages.TradeOfferItemDto>), 10 },
                {typeof(System.Collections.Generic.List<VelteDor.Shared.Protocol.Messages.TradePlayerDto>), 11 },
                {typeof(System.Collections.Generic.List<System.String>), 12 },
                {typeof(VelteDor.Shared.Protocol.Messages.EntityState[]), 13 },
                {typeof(Vec3f?), 14 },
                {typeof(Vec3f[]), 15 },
                {typeof(VelteDor.Shared.Gameplay.ThermalState), 16 },
                {typeof(VelteDor.Shared.Items.ItemSubtype), 17 },
                {typeof(VelteDor.Shared.Items.ItemType), 18 },
                {typeof(VelteDor.Shared.Protocol.EntityFlags), 19 },
                {typeof(VelteDor.Shared.Protocol.GmCheatFlags), 20 },
                {typeof(VelteDor.Shared.Protocol.InputButtons), 21 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmUserActionType), 22 },
                {typeof(VelteDor.Shared.Protocol.Messages.ReliableEventType), 23 },
                {typeof(VelteDor.Shared.Protocol.ShipActionError), 24 },
                {typeof(VelteDor.Shared.Protocol.ShipActionType), 25 },
                {typeof(VelteDor.Shared.Items.ItemDefinition), 26 },
                {typeof(VelteDor.Shared.Items.ItemInstance), 27 },
                {typeof(VelteDor.Shared.Items.ModuleStats), 28 },
                {typeof(VelteDor.Shared.Protocol.Messages.ActionGranted), 29 },
                {typeof(VelteDor.Shared.Protocol.Messages.ActivityStateApproval), 30 },
                {typeof(VelteDor.Shared.Protocol.Messages.ActivityStateRequest), 31 },
                {typeof(VelteDor.Shared.Protocol.Messages.AsteroidData), 32 },
                {typeof(VelteDor.Shared.Protocol.Messages.AsteroidField), 33 },
                {typeof(VelteDor.Shared.Protocol.Messages.AuthFailure), 34 },
                {typeof(VelteDor.Shared.Protocol.Messages.AuthSuccess), 35 },
                {typeof(VelteDor.Shared.Protocol.Messages.BarrelExitSync), 36 },
                {typeof(VelteDor.Shared.Protocol.Messages.FeedbackDetailRequest), 37 },
                {typeof(VelteDor.Shared.Protocol.Messages.FeedbackDetailResponse), 38 },
                {typeof(VelteDor.Shared.Protocol.Messages.FeedbackListRequest), 39 },
                {typeof(VelteDor.Shared.Protocol.Messages.FeedbackListResponse), 40 },
                {typeof(VelteDor.Shared.Protocol.Messages.FeedbackMarkReadRequest), 41 },
                {typeof(VelteDor.Shared.Protocol.Messages.FeedbackMarkReadResponse), 42 },
                {typeof(VelteDor.Shared.Protocol.Messages.FeedbackSubmitRequest), 43 },
                {typeof(VelteDor.Shared.Protocol.Messages.FeedbackSubmitResponse), 44 },
                {typeof(VelteDor.Shared.Protocol.Messages.FeedbackSummaryDto), 45 },
                {typeof(VelteDor.Shared.Protocol.Messages.FeedbackUnreadCountRequest), 46 },
                {typeof(VelteDor.Shared.Protocol.Messages.FeedbackUnreadCountResponse), 47 },
                {typeof(VelteDor.Shared.Protocol.Messages.BlueprintDnaRequestPacket), 48 },
                {typeof(VelteDor.Shared.Protocol.Messages.BlueprintDnaResponsePacket), 49 },
                {typeof(VelteDor.Shared.Protocol.Messages.BuildShipFromBlueprintRequestPacket), 50 },
                {typeof(VelteDor.Shared.Protocol.Messages.BuildShipFromBlueprintResponsePacket), 51 },
                {typeof(VelteDor.Shared.Protocol.Messages.CheckUsernameRequest), 52 },
                {typeof(VelteDor.Shared.Protocol.Messages.CheckUsernameResponse), 53 },
                {typeof(VelteDor.Shared.Protocol.Messages.ConnectAccept), 54 },
                {typeof(VelteDor.Shared.Protocol.Messages.ConnectHello), 55 },
                {typeof(VelteDor.Shared.Protocol.Messages.ConsoleCommandPacket), 56 },
                {typeof(VelteDor.Shared.Protocol.Messages.ConsoleResponsePacket), 57 },
                {typeof(VelteDor.Shared.Protocol.Messages.ConsumeItemPacket), 58 },
                {typeof(VelteDor.Shared.Protocol.Messages.DisconnectNotify), 59 },
                {typeof(VelteDor.Shared.Protocol.Messages.EntityState), 60 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmCheatsGetRequest), 61 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmCheatsResponse), 62 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmCheatsSetRequest), 63 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmStoreCatalogAddRequest), 64 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmStoreCatalogGetRequest), 65 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmStoreCatalogGetResponse), 66 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmStoreCatalogMutateResponse), 67 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmStoreCatalogRemoveRequest), 68 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmStructureDespawnRequest), 69 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmStructureDespawnResponse), 70 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmStructureSpawnRequest), 71 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmStructureSpawnResponse), 72 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmUserActionRequest), 73 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmUserActionResponse), 74 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmUserSearchRequest), 75 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmUserSearchResponse), 76 },
                {typeof(VelteDor.Shared.Protocol.Messages.GmUserSearchResultDto), 77 },
                {typeof(VelteDor.Shared.Protocol.Messages.InputCmd), 78 },
                {typeof(VelteDor.Shared.Protocol.Messages.InventoryMovePacket), 79 },
                {typeof(VelteDor.Shared.Protocol.Messages.InventoryPacket), 80 },
                {typeof(VelteDor.Shared.Protocol.Messages.ItemDefinitionsList), 81 },
                {typeof(VelteDor.Shared.Protocol.Messages.LoginRequest), 82 },
                {typeof(VelteDor.Shared.Protocol.Messages.Ping), 83 },
                {typeof(VelteDor.Shared.Protocol.Messages.PlayerDestructionEvent), 84 },
                {typeof(VelteDor.Shared.Protocol.Messages.PlayerReconstructAck), 85 },
                {typeof(VelteDor.Shared.Protocol.Messages.PlayerReconstructRequest), 86 },
                {typeof(VelteDor.Shared.Protocol.Messages.Pong), 87 },
                {typeof(VelteDor.Shared.Protocol.Messages.PurchaseStoragePacket), 88 },
                {typeof(VelteDor.Shared.Protocol.Messages.PurchaseStoreItemPacket), 89 },
                {typeof(VelteDor.Shared.Protocol.Messages.PurchaseStoreItemResult), 90 },
                {typeof(VelteDor.Shared.Protocol.Messages.RefreshRequest), 91 },
                {typeof(VelteDor.Shared.Protocol.Messages.RefreshSuccess), 92 },
                {typeof(VelteDor.Shared.Protocol.Messages.RegisterRequest), 93 },
                {typeof(VelteDor.Shared.Protocol.Messages.RegisterConfirmRequest), 136 },
                {typeof(VelteDor.Shared.Protocol.Messages.ReliableEvent), 94 },
                {typeof(VelteDor.Shared.Protocol.Messages.RequestAction), 95 },
                {typeof(VelteDor.Shared.Protocol.Messages.RequestInventoryPacket), 96 },
                {typeof(VelteDor.Shared.Protocol.Messages.RequestItemDefinitions), 97 },
                {typeof(VelteDor.Shared.Protocol.Messages.RequestStorageId), 98 },
                {typeof(VelteDor.Shared.Protocol.Messages.SaveBlueprintRequestPacket), 99 },
                {typeof(VelteDor.Shared.Protocol.Messages.SaveBlueprintResponsePacket), 100 },
                {typeof(VelteDor.Shared.Protocol.Messages.SectorJumpAck), 101 },
                {typeof(VelteDor.Shared.Protocol.Messages.SectorJumpRequest), 102 },
                {typeof(VelteDor.Shared.Protocol.Messages.SectorServiceAreasPacket), 103 },
                {typeof(VelteDor.Shared.Protocol.Messages.SectorServiceAreasRequest), 104 },
                {typeof(VelteDor.Shared.Protocol.Messages.ServiceAreaDto), 105 },
                {typeof(VelteDor.Shared.Protocol.Messages.ServiceProviderInfo), 106 },
                {typeof(VelteDor.Shared.Protocol.Messages.ServiceProviderRequest), 107 },
                {typeof(VelteDor.Shared.Protocol.Messages.ShipActionRequest), 108 },
                {typeof(VelteDor.Shared.Protocol.Messages.ShipActionResult), 109 },
                {typeof(VelteDor.Shared.Protocol.Messages.ShipStatsSnapshot), 110 },
                {typeof(VelteDor.Shared.Protocol.Messages.StorageIdAssigned), 111 },
                {typeof(VelteDor.Shared.Protocol.Messages.StorageRenameRequestPacket), 112 },
                {typeof(VelteDor.Shared.Protocol.Messages.StoreCatalogRequest), 113 },
                {typeof(VelteDor.Shared.Protocol.Messages.StoreCatalogResponse), 114 },
                {typeof(VelteDor.Shared.Protocol.Messages.StoreListingDto), 115 },
                {typeof(VelteDor.Shared.Protocol.Messages.TradeCancelPacket), 116 },
                {typeof(VelteDor.Shared.Protocol.Messages.TradeConfirmPacket), 117 },
                {typeof(VelteDor.Shared.Protocol.Messages.TradeInviteDeniedNotify), 118 },
                {typeof(VelteDor.Shared.Protocol.Messages.TradeInviteNotify), 119 },
                {typeof(VelteDor.Shared.Protocol.Messages.TradeInviteReply), 120 },
                {typeof(VelteDor.Shared.Protocol.Messages.TradeInviteRequest), 121 },
                {typeof(VelteDor.Shared.Protocol.Messages.TradeLockTogglePacket), 122 },
                {typeof(VelteDor.Shared.Protocol.Messages.TradeNearbyPlayersRequest), 123 },
                {typeof(VelteDor.Shared.Protocol.Messages.TradeNearbyPlayersResponse), 124 },
                {typeof(VelteDor.Shared.Protocol.Messages.TradeOfferItemDto), 125 },
                {typeof(VelteDor.Shared.Protocol.Messages.TradeOfferUpdatePacket), 126 },
                {typeof(VelteDor.Shared.Protocol.Messages.TradePlayerDto), 127 },
                {typeof(VelteDor.Shared.Protocol.Messages.TradeSessionStatePacket), 128 },
                {typeof(VelteDor.Shared.Protocol.Messages.UnderAttackNotify), 129 },
                {typeof(VelteDor.Shared.Protocol.Messages.UninstallModulePacket), 130 },
                {typeof(VelteDor.Shared.Protocol.Messages.UpdateShipVisualsPacket), 131 },
                {typeof(VelteDor.Shared.Protocol.Messages.WeaponShotBroadcast), 132 },
                {typeof(VelteDor.Shared.Protocol.Messages.WorldSnapshot), 133 },
                {typeof(VelteDor.Shared.Protocol.Quatf), 134 },
                {typeof(VelteDor.Shared.Protocol.Vec3f), 135 },
            };
        }
    }
}
