/*
 * Encodes ship-management request and response packets as compact MessagePack arrays, with each
 * field at a fixed position instead of a keyed map. A resolver maps each packet type to a
 * singleton formatter. Each formatter's Serialize writes an array header followed by its fields,
 * and its Deserialize reads them back in the same order. The ship summary record is nested inside
 * several packets, so its element and list encoding lives in a shared codec that the formatters
 * call. Null strings and lists are written as empty values, so this serializer never emits nil for
 * those fields.
 */
namespace VelteDor.Shared.Protocol.Serialization
{
    using System;
    using System.Collections.Generic;
    using MessagePack;
    using MessagePack.Formatters;
    using VelteDor.Shared.Protocol.Messages;

    /// <summary>
    /// Supplies formatters for the ship packet types only, so it is meant to be combined with other
    /// resolvers that cover the remaining types.
    /// </summary>
    public sealed class AccountShipPacketResolver : IFormatterResolver
    {
        /// <summary>
        /// The constructor is private, so this field is the only instance and can be registered
        /// once and shared.
        /// </summary>
        public static readonly AccountShipPacketResolver Instance = new AccountShipPacketResolver();

        private AccountShipPacketResolver()
        {
        }

        /// <summary>
        /// Compares the closed generic type against each supported packet type, so a lookup costs
        /// one type comparison per known type until a match is found.
        /// </summary>
        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            // The cast goes through object because a concrete formatter cannot be converted
            // straight to IMessagePackFormatter<T> while T is an open type parameter; the earlier
            // type check guarantees the cast succeeds.
            if (typeof(T) == typeof(AccountShipSummary)) return (IMessagePackFormatter<T>)(object)AccountShipSummaryFormatter.Instance;
            if (typeof(T) == typeof(AccountShipListRequestPacket)) return (IMessagePackFormatter<T>)(object)AccountShipListRequestFormatter.Instance;
            if (typeof(T) == typeof(AccountShipListResponsePacket)) return (IMessagePackFormatter<T>)(object)AccountShipListResponseFormatter.Instance;
            if (typeof(T) == typeof(CreateAccountShipRequestPacket)) return (IMessagePackFormatter<T>)(object)CreateAccountShipRequestFormatter.Instance;
            if (typeof(T) == typeof(CreateAccountShipResponsePacket)) return (IMessagePackFormatter<T>)(object)CreateAccountShipResponseFormatter.Instance;
            if (typeof(T) == typeof(SwitchActiveShipRequestPacket)) return (IMessagePackFormatter<T>)(object)SwitchActiveShipRequestFormatter.Instance;
            if (typeof(T) == typeof(SwitchActiveShipResponsePacket)) return (IMessagePackFormatter<T>)(object)SwitchActiveShipResponseFormatter.Instance;
            if (typeof(T) == typeof(RecycleAccountShipRequestPacket)) return (IMessagePackFormatter<T>)(object)RecycleAccountShipRequestFormatter.Instance;
            if (typeof(T) == typeof(RecycleAccountShipResponsePacket)) return (IMessagePackFormatter<T>)(object)RecycleAccountShipResponseFormatter.Instance;
            if (typeof(T) == typeof(ApplyShipModuleEditRequestPacket)) return (IMessagePackFormatter<T>)(object)ApplyShipModuleEditRequestFormatter.Instance;
            if (typeof(T) == typeof(ApplyShipModuleEditResponsePacket)) return (IMessagePackFormatter<T>)(object)ApplyShipModuleEditResponseFormatter.Instance;
            // Returning null tells MessagePack that this resolver does not handle T, which lets a
            // composite resolver try the next resolver in its chain.
            return null;
        }
    }

    /// <summary>
    /// Holds the summary encoding in one place so the list response, the create response and the
    /// standalone summary formatter all produce the same bytes.
    /// </summary>
    internal static class AccountShipSummaryCodec
    {
        /// <summary>
        /// Writes a summary as a four-element array: [ShipSlotId, DisplayName, IsActive,
        /// ModuleEditReadyAtUtcTicks]. For example, slot 2 named "Scout" and active encodes as [2,
        /// "Scout", true, ticks].
        /// </summary>
        public static void Write(ref MessagePackWriter writer, AccountShipSummary value)
        {
            // A null summary becomes a single nil token instead of an array, so Read has to check
            // for nil before it reads a header.
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            writer.WriteArrayHeader(4);
            writer.Write(value.ShipSlotId);
            // A null name is written as an empty string, so a summary produced by this writer
            // never holds a nil name.
            writer.Write(value.DisplayName ?? string.Empty);
            writer.Write(value.IsActive);
            writer.Write(value.ModuleEditReadyAtUtcTicks);
        }

        /// <summary>
        /// Reads the three leading fields unconditionally and the ticks field only when the array
        /// declares it.
        /// </summary>
        public static AccountShipSummary Read(ref MessagePackReader reader)
        {
            // A nil token yields a default-constructed summary, not null, so a null CreatedShip
            // written by the create response reads back as an empty object.
            if (reader.TryReadNil()) return new AccountShipSummary();
            // The header count is kept because it decides whether the fourth field is present.
            var count = reader.ReadArrayHeader();
            var value = new AccountShipSummary
            {
                ShipSlotId = reader.ReadInt32(),
                DisplayName = reader.ReadString(),
                IsActive = reader.ReadBoolean()
            };
            // A three-element array leaves ModuleEditReadyAtUtcTicks at its default, so shorter
            // payloads still decode; a four-element array reads the value as a 64-bit integer.
            if (count >= 4)
            {
                value.ModuleEditReadyAtUtcTicks = reader.ReadInt64();
            }
            return value;
        }

        /// <summary>
        /// Writes a length header followed by one summary per element, so each element is itself a
        /// nested array or a nil token.
        /// </summary>
        public static void WriteList(ref MessagePackWriter writer, List<AccountShipSummary> ships)
        {
            // A null list is written as an empty array, so it reads back as an empty list, not
            // null.
            if (ships == null)
            {
                writer.WriteArrayHeader(0);
                return;
            }
            // The header must equal the number of elements that follow, because ReadList reads
            // exactly that many.
            writer.WriteArrayHeader(ships.Count);
            for (int i = 0; i < ships.Count; i++)
            {
                Write(ref writer, ships[i]);
            }
        }

        /// <summary>
        /// Reads exactly as many summaries as the header states, and each element goes through Read
        /// with its nil and short-array handling.
        /// </summary>
        public static List<AccountShipSummary> ReadList(ref MessagePackReader reader)
        {
            var count = reader.ReadArrayHeader();
            // Sizing the list from the header avoids regrowing it while elements are added.
            var list = new List<AccountShipSummary>(count);
            for (int i = 0; i < count; i++)
            {
                list.Add(Read(ref reader));
            }
            return list;
        }
    }

    /// <summary>
    /// Passes calls straight to the shared codec and ignores the serializer options, so standalone
    /// summaries match the nested ones byte for byte.
    /// </summary>
    internal sealed class AccountShipSummaryFormatter : IMessagePackFormatter<AccountShipSummary>
    {
        public static readonly AccountShipSummaryFormatter Instance = new AccountShipSummaryFormatter();
        public void Serialize(ref MessagePackWriter writer, AccountShipSummary value, MessagePackSerializerOptions options) => AccountShipSummaryCodec.Write(ref writer, value);
        public AccountShipSummary Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options) => AccountShipSummaryCodec.Read(ref reader);
    }

    internal sealed class AccountShipListRequestFormatter : IMessagePackFormatter<AccountShipListRequestPacket>
    {
        public static readonly AccountShipListRequestFormatter Instance = new AccountShipListRequestFormatter();

        public void Serialize(ref MessagePackWriter writer, AccountShipListRequestPacket value, MessagePackSerializerOptions options)
        {
            // A one-element array; Deserialize reads the single string that follows it.
            writer.WriteArrayHeader(1);
            writer.Write(value.RequestId ?? string.Empty);
        }

        public AccountShipListRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // The header count is read to advance past it but is not checked, so the fields must
            // follow in the exact order Serialize writes them.
            reader.ReadArrayHeader();
            return new AccountShipListRequestPacket { RequestId = reader.ReadString() };
        }
    }

    internal sealed class AccountShipListResponseFormatter : IMessagePackFormatter<AccountShipListResponsePacket>
    {
        public static readonly AccountShipListResponseFormatter Instance = new AccountShipListResponseFormatter();

        public void Serialize(ref MessagePackWriter writer, AccountShipListResponsePacket value, MessagePackSerializerOptions options)
        {
            // Five positions: RequestId, Success, ErrorMessage, the nested ship array and
            // ActiveShipSlotId. Two ships with slot 2 active encode as ["id", true, "",
            // [[...],[...]], 2].
            writer.WriteArrayHeader(5);
            writer.Write(value.RequestId ?? string.Empty);
            writer.Write(value.Success);
            writer.Write(value.ErrorMessage ?? string.Empty);
            // The ship list sits in the middle of the array, so ActiveShipSlotId can only be read
            // after the whole nested list has been consumed.
            AccountShipSummaryCodec.WriteList(ref writer, value.Ships);
            writer.Write(value.ActiveShipSlotId);
        }

        public AccountShipListResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // Object-initializer assignments run in source order, which is what keeps these reads
            // in step with the write order.
            reader.ReadArrayHeader();
            return new AccountShipListResponsePacket
            {
                RequestId = reader.ReadString(),
                Success = reader.ReadBoolean(),
                ErrorMessage = reader.ReadString(),
                Ships = AccountShipSummaryCodec.ReadList(ref reader),
                ActiveShipSlotId = reader.ReadInt32()
            };
        }
    }

    internal sealed class CreateAccountShipRequestFormatter : IMessagePackFormatter<CreateAccountShipRequestPacket>
    {
        public static readonly CreateAccountShipRequestFormatter Instance = new CreateAccountShipRequestFormatter();

        public void Serialize(ref MessagePackWriter writer, CreateAccountShipRequestPacket value, MessagePackSerializerOptions options)
        {
            // RequestId comes before ShipName, and Deserialize reads them in that same order.
            writer.WriteArrayHeader(2);
            writer.Write(value.RequestId ?? string.Empty);
            writer.Write(value.ShipName ?? string.Empty);
        }

        public CreateAccountShipRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new CreateAccountShipRequestPacket
            {
                RequestId = reader.ReadString(),
                ShipName = reader.ReadString()
            };
        }
    }

    internal sealed class CreateAccountShipResponseFormatter : IMessagePackFormatter<CreateAccountShipResponsePacket>
    {
        public static readonly CreateAccountShipResponseFormatter Instance = new CreateAccountShipResponseFormatter();

        public void Serialize(ref MessagePackWriter writer, CreateAccountShipResponsePacket value, MessagePackSerializerOptions options)
        {
            // Uses the same RequestId, Success, ErrorMessage prefix as the other responses,
            // followed by one nested summary.
            writer.WriteArrayHeader(4);
            writer.Write(value.RequestId ?? string.Empty);
            writer.Write(value.Success);
            writer.Write(value.ErrorMessage ?? string.Empty);
            // A null CreatedShip is written as nil through the codec.
            AccountShipSummaryCodec.Write(ref writer, value.CreatedShip);
        }

        public CreateAccountShipResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new CreateAccountShipResponsePacket
            {
                RequestId = reader.ReadString(),
                Success = reader.ReadBoolean(),
                ErrorMessage = reader.ReadString(),
                CreatedShip = AccountShipSummaryCodec.Read(ref reader)
            };
        }
    }

    internal sealed class SwitchActiveShipRequestFormatter : IMessagePackFormatter<SwitchActiveShipRequestPacket>
    {
        public static readonly SwitchActiveShipRequestFormatter Instance = new SwitchActiveShipRequestFormatter();

        public void Serialize(ref MessagePackWriter writer, SwitchActiveShipRequestPacket value, MessagePackSerializerOptions options)
        {
            // Three elements; the third carries the visual string of the ship being switched away
            // from.
            writer.WriteArrayHeader(3);
            writer.Write(value.RequestId ?? string.Empty);
            writer.Write(value.ShipSlotId);
            writer.Write(value.DepartingShipVisualDna ?? string.Empty);
        }

        public SwitchActiveShipRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // The header count is kept because the third field is read only when it is present.
            var count = reader.ReadArrayHeader();
            var packet = new SwitchActiveShipRequestPacket
            {
                RequestId = reader.ReadString(),
                ShipSlotId = reader.ReadInt32()
            };
            // A two-element payload leaves DepartingShipVisualDna at whatever default the packet
            // type assigns.
            if (count >= 3)
            {
                // A nil string here is turned into an empty string, unlike the other string fields
                // in this formatter.
                packet.DepartingShipVisualDna = reader.ReadString() ?? string.Empty;
            }
            return packet;
        }
    }

    internal sealed class SwitchActiveShipResponseFormatter : IMessagePackFormatter<SwitchActiveShipResponsePacket>
    {
        public static readonly SwitchActiveShipResponseFormatter Instance = new SwitchActiveShipResponseFormatter();

        public void Serialize(ref MessagePackWriter writer, SwitchActiveShipResponsePacket value, MessagePackSerializerOptions options)
        {
            // ActiveShipSlotId goes before ShipVisualDna, and Deserialize reads them in the same
            // order.
            writer.WriteArrayHeader(5);
            writer.Write(value.RequestId ?? string.Empty);
            writer.Write(value.Success);
            writer.Write(value.ErrorMessage ?? string.Empty);
            writer.Write(value.ActiveShipSlotId);
            writer.Write(value.ShipVisualDna ?? string.Empty);
        }

        public SwitchActiveShipResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new SwitchActiveShipResponsePacket
            {
                RequestId = reader.ReadString(),
                Success = reader.ReadBoolean(),
                ErrorMessage = reader.ReadString(),
                ActiveShipSlotId = reader.ReadInt32(),
                ShipVisualDna = reader.ReadString()
            };
        }
    }

    internal sealed class RecycleAccountShipRequestFormatter : IMessagePackFormatter<RecycleAccountShipRequestPacket>
    {
        public static readonly RecycleAccountShipRequestFormatter Instance = new RecycleAccountShipRequestFormatter();

        public void Serialize(ref MessagePackWriter writer, RecycleAccountShipRequestPacket value, MessagePackSerializerOptions options)
        {
            // ServiceProviderId is the last of the three fields, after the integer slot id.
            writer.WriteArrayHeader(3);
            writer.Write(value.RequestId ?? string.Empty);
            writer.Write(value.ShipSlotId);
            writer.Write(value.ServiceProviderId ?? string.Empty);
        }

        public RecycleAccountShipRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new RecycleAccountShipRequestPacket
            {
                RequestId = reader.ReadString(),
                ShipSlotId = reader.ReadInt32(),
                ServiceProviderId = reader.ReadString()
            };
        }
    }

    internal sealed class RecycleAccountShipResponseFormatter : IMessagePackFormatter<RecycleAccountShipResponsePacket>
    {
        public static readonly RecycleAccountShipResponseFormatter Instance = new RecycleAccountShipResponseFormatter();

        public void Serialize(ref MessagePackWriter writer, RecycleAccountShipResponsePacket value, MessagePackSerializerOptions options)
        {
            // Four fields; this response carries no ship list, only the slot id that is active
            // after the recycle.
            writer.WriteArrayHeader(4);
            writer.Write(value.RequestId ?? string.Empty);
            writer.Write(value.Success);
            writer.Write(value.ErrorMessage ?? string.Empty);
            writer.Write(value.ActiveShipSlotId);
        }

        public RecycleAccountShipResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new RecycleAccountShipResponsePacket
            {
                RequestId = reader.ReadString(),
                Success = reader.ReadBoolean(),
                ErrorMessage = reader.ReadString(),
                ActiveShipSlotId = reader.ReadInt32()
            };
        }
    }

    internal sealed class ApplyShipModuleEditRequestFormatter : IMessagePackFormatter<ApplyShipModuleEditRequestPacket>
    {
        public static readonly ApplyShipModuleEditRequestFormatter Instance = new ApplyShipModuleEditRequestFormatter();

        public void Serialize(ref MessagePackWriter writer, ApplyShipModuleEditRequestPacket value, MessagePackSerializerOptions options)
        {
            // Ten positions in total: three scalars, six nested lists and a trailing
            // ServiceProviderId. Adding a field means changing this count, the write sequence and
            // the read sequence together.
            writer.WriteArrayHeader(10);
            writer.Write(value.RequestId ?? string.Empty);
            writer.Write(value.ShipSlotId);
            writer.Write(value.FinalShipDna ?? string.Empty);
            // Each list carries its own length header and is encoded on its own, so the stock ids,
            // quantities and storage ids are not tied to one shared length.
            WriteIntList(ref writer, value.StockDefinitionIds);
            WriteIntList(ref writer, value.StockQuantities);
            WriteStringList(ref writer, value.StockStorageIds);
            WriteIntList(ref writer, value.StoreDefinitionIds);
            WriteIntList(ref writer, value.StoreQuantities);
            WriteIntList(ref writer, value.CraftDefinitionIds);
            writer.Write(value.ServiceProviderId ?? string.Empty);
        }

        public ApplyShipModuleEditRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // The declared count is not checked, so a payload that does not hold all ten fields
            // fails while reading rather than falling back to defaults.
            reader.ReadArrayHeader();
            return new ApplyShipModuleEditRequestPacket
            {
                RequestId = reader.ReadString(),
                ShipSlotId = reader.ReadInt32(),
                FinalShipDna = reader.ReadString(),
                StockDefinitionIds = ReadIntList(ref reader),
                StockQuantities = ReadIntList(ref reader),
                StockStorageIds = ReadStringList(ref reader),
                StoreDefinitionIds = ReadIntList(ref reader),
                StoreQuantities = ReadIntList(ref reader),
                CraftDefinitionIds = ReadIntList(ref reader),
                ServiceProviderId = reader.ReadString()
            };
        }

        /// <summary>
        /// A null list becomes an empty array, so the reader always receives a list object.
        /// </summary>
        private static void WriteIntList(ref MessagePackWriter writer, List<int> list)
        {
            if (list == null) { writer.WriteArrayHeader(0); return; }
            writer.WriteArrayHeader(list.Count);
            foreach (var v in list) writer.Write(v);
        }

        /// <summary>
        /// Null elements are written as empty strings, so a nil element never appears inside the
        /// array.
        /// </summary>
        private static void WriteStringList(ref MessagePackWriter writer, List<string> list)
        {
            if (list == null) { writer.WriteArrayHeader(0); return; }
            writer.WriteArrayHeader(list.Count);
            foreach (var v in list) writer.Write(v ?? string.Empty);
        }

        /// <summary>
        /// Reads n 32-bit integers; an empty array gives an empty list sized to zero.
        /// </summary>
        private static List<int> ReadIntList(ref MessagePackReader reader)
        {
            int n = reader.ReadArrayHeader();
            var l = new List<int>(n);
            for (int i = 0; i < n; i++) l.Add(reader.ReadInt32());
            return l;
        }

        /// <summary>
        /// Maps any nil element to an empty string, matching what WriteStringList emits for null
        /// elements.
        /// </summary>
        private static List<string> ReadStringList(ref MessagePackReader reader)
        {
            int n = reader.ReadArrayHeader();
            var l = new List<string>(n);
            for (int i = 0; i < n; i++) l.Add(reader.ReadString() ?? string.Empty);
            return l;
        }
    }

    internal sealed class ApplyShipModuleEditResponseFormatter : IMessagePackFormatter<ApplyShipModuleEditResponsePacket>
    {
        public static readonly ApplyShipModuleEditResponseFormatter Instance = new ApplyShipModuleEditResponseFormatter();

        public void Serialize(ref MessagePackWriter writer, ApplyShipModuleEditResponsePacket value, MessagePackSerializerOptions options)
        {
            // Five fields: the common response prefix, then the completion time and the credit
            // cost.
            writer.WriteArrayHeader(5);
            writer.Write(value.RequestId ?? string.Empty);
            writer.Write(value.Success);
            writer.Write(value.ErrorMessage ?? string.Empty);
            // Ticks are written as a 64-bit value and read back with ReadInt64, while
            // TotalCreditCost is read as a 32-bit integer.
            writer.Write(value.ReadyAtUtcTicks);
            writer.Write(value.TotalCreditCost);
        }

        public ApplyShipModuleEditResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new ApplyShipModuleEditResponsePacket
            {
                RequestId = reader.ReadString(),
                Success = reader.ReadBoolean(),
                ErrorMessage = reader.ReadString(),
                ReadyAtUtcTicks = reader.ReadInt64(),
                TotalCreditCost = reader.ReadInt32()
            };
        }
    }
}
