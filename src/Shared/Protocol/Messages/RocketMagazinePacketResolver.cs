/*
 * Supplies MessagePack formatters for the rocket magazine packets through a resolver that maps
 * four types to its own singleton formatters and returns null for the rest. Every formatter writes
 * nil for a null packet and otherwise a fixed-order array. Each Deserialize reads the array header
 * and then fields by index, skipping extras and leaving absent ones at their defaults. The state
 * packet nests a list of magazine entries, encoded with the entry formatter directly rather than
 * through the resolver.
 */
using System.Collections.Generic;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>
/// Additive formatters for U.P.G.S. per-rocket-module magazine packets
/// (see Plan_Rocket_Launchers.md §4.4).
/// Kept in a dedicated resolver so existing
/// client/server formatter resolvers don't need changes.
/// </summary>
public sealed class RocketMagazinePacketResolver : IFormatterResolver
{
    public static readonly RocketMagazinePacketResolver Instance = new RocketMagazinePacketResolver();

    private RocketMagazinePacketResolver()
    {
    }

    /// <summary>
    /// Only these four types are answered; any other type gets null, so the next resolver in a
    /// composite chain is asked.
    /// </summary>
    public IMessagePackFormatter<T>? GetFormatter<T>()
    {
        if (typeof(T) == typeof(RequestRocketMagazines))
            return (IMessagePackFormatter<T>)(object)RequestRocketMagazinesFormatter.Instance;
        if (typeof(T) == typeof(RocketMagazinesState))
            return (IMessagePackFormatter<T>)(object)RocketMagazinesStateFormatter.Instance;
        if (typeof(T) == typeof(RocketMagazineEntry))
            return (IMessagePackFormatter<T>)(object)RocketMagazineEntryFormatter.Instance;
        if (typeof(T) == typeof(LoadModuleAmmoRequest))
            return (IMessagePackFormatter<T>)(object)LoadModuleAmmoRequestFormatter.Instance;
        return null;
    }
}

/// <summary>Array header: [ModuleKey, AmmoDefinitionId].</summary>
public sealed class LoadModuleAmmoRequestFormatter : IMessagePackFormatter<LoadModuleAmmoRequest>
{
    public static readonly LoadModuleAmmoRequestFormatter Instance = new LoadModuleAmmoRequestFormatter();
    private const int FieldCount = 2;

    public void Serialize(ref MessagePackWriter writer, LoadModuleAmmoRequest? value, MessagePackSerializerOptions options)
    {
        if (value == null) { writer.WriteNil(); return; }
        writer.WriteArrayHeader(FieldCount);
        // A null module key is written as an empty string.
        writer.Write(value.ModuleKey ?? string.Empty);
        writer.Write(value.AmmoDefinitionId);
    }

    public LoadModuleAmmoRequest? Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        if (reader.TryReadNil()) return null;
        int n = reader.ReadArrayHeader();
        LoadModuleAmmoRequest v = new LoadModuleAmmoRequest();
        for (int i = 0; i < n; i++)
        {
            switch (i)
            {
                // A nil key on the wire is read back as an empty string rather than null.
                case 0: v.ModuleKey = reader.ReadString() ?? string.Empty; break;
                case 1: v.AmmoDefinitionId = reader.ReadInt32(); break;
                default: reader.Skip(); break;
            }
        }
        return v;
    }
}

/// <summary>Array header: empty array (no fields).</summary>
public sealed class RequestRocketMagazinesFormatter : IMessagePackFormatter<RequestRocketMagazines>
{
    public static readonly RequestRocketMagazinesFormatter Instance = new RequestRocketMagazinesFormatter();

    public void Serialize(ref MessagePackWriter writer, RequestRocketMagazines? value, MessagePackSerializerOptions options)
    {
        if (value == null) { writer.WriteNil(); return; }
        // The request carries no fields, so it is encoded as an empty array.
        writer.WriteArrayHeader(0);
    }

    public RequestRocketMagazines? Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        if (reader.TryReadNil()) return null;
        int n = reader.ReadArrayHeader();
        // Any elements a sender includes are skipped, so a longer array still decodes to the same
        // empty request.
        for (int i = 0; i < n; i++) reader.Skip();
        return new RequestRocketMagazines();
    }
}

/// <summary>Array header: [ModuleKey, RoundsLoaded, AmmoDefinitionId, ReloadEndsUtcMs].</summary>
public sealed class RocketMagazineEntryFormatter : IMessagePackFormatter<RocketMagazineEntry>
{
    public static readonly RocketMagazineEntryFormatter Instance = new RocketMagazineEntryFormatter();
    private const int FieldCount = 4;

    public void Serialize(ref MessagePackWriter writer, RocketMagazineEntry? value, MessagePackSerializerOptions options)
    {
        if (value == null) { writer.WriteNil(); return; }
        writer.WriteArrayHeader(FieldCount);
        writer.Write(value.ModuleKey ?? string.Empty);
        writer.Write(value.RoundsLoaded);
        writer.Write(value.AmmoDefinitionId);
        writer.Write(value.ReloadEndsUtcMs);
    }

    public RocketMagazineEntry? Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        if (reader.TryReadNil()) return null;
        int n = reader.ReadArrayHeader();
        RocketMagazineEntry v = new RocketMagazineEntry();
        for (int i = 0; i < n; i++)
        {
            switch (i)
            {
                case 0: v.ModuleKey = reader.ReadString() ?? string.Empty; break;
                // RoundsLoaded is read as a byte, so the decoded count lies between 0 and 255.
                case 1: v.RoundsLoaded = reader.ReadByte(); break;
                case 2: v.AmmoDefinitionId = reader.ReadInt32(); break;
                // The reload end time travels as a 64-bit integer, copied unchanged in both
                // directions.
                case 3: v.ReloadEndsUtcMs = reader.ReadInt64(); break;
                default: reader.Skip(); break;
            }
        }
        return v;
    }
}

/// <summary>Array header: [Magazines] (List&lt;RocketMagazineEntry&gt;, nil-safe).</summary>
public sealed class RocketMagazinesStateFormatter : IMessagePackFormatter<RocketMagazinesState>
{
    public static readonly RocketMagazinesStateFormatter Instance = new RocketMagazinesStateFormatter();
    private const int FieldCount = 1;

    public void Serialize(ref MessagePackWriter writer, RocketMagazinesState? value, MessagePackSerializerOptions options)
    {
        if (value == null) { writer.WriteNil(); return; }
        writer.WriteArrayHeader(FieldCount);
        List<RocketMagazineEntry>? list = value.Magazines;
        // The one-element header is already written, so a null list is encoded as nil in that
        // slot, as [nil], and the array stays well-formed.
        if (list == null) { writer.WriteNil(); return; }
        writer.WriteArrayHeader(list.Count);
        // Each entry goes through RocketMagazineEntryFormatter, so a null entry is written as nil
        // inside the list.
        for (int i = 0; i < list.Count; i++)
            RocketMagazineEntryFormatter.Instance.Serialize(ref writer, list[i], options);
    }

    public RocketMagazinesState? Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        if (reader.TryReadNil()) return null;
        int n = reader.ReadArrayHeader();
        RocketMagazinesState v = new RocketMagazinesState();
        for (int i = 0; i < n; i++)
        {
            switch (i)
            {
                case 0:
                    // A nil list on the wire becomes an empty list, so Magazines is not null once
                    // this field has been read.
                    if (reader.TryReadNil())
                    {
                        v.Magazines = new List<RocketMagazineEntry>();
                    }
                    else
                    {
                        int count = reader.ReadArrayHeader();
                        var list = new List<RocketMagazineEntry>(count);
                        for (int k = 0; k < count; k++)
                            list.Add(RocketMagazineEntryFormatter.Instance.Deserialize(ref reader, options)!);
                        v.Magazines = list;
                    }
                    break;
                default: reader.Skip(); break;
            }
        }
        return v;
    }
}
