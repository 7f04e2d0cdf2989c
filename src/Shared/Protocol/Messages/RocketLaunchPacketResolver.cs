/*
 * Encodes rocket launch and detonate packets for MessagePack through a dedicated resolver, which
 * returns its own formatter for those two types and null otherwise. The launch formatter writes
 * nine fields as an array and hands both vectors to whichever Vec3f formatter the options'
 * resolver supplies. It reads fields back by index, so unknown trailing fields are skipped and
 * missing ones keep their defaults.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Client.Networking;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>Additive formatters for U.P.G.S. rocket launch/detonate wire packets.</summary>
public sealed class RocketPacketResolver : IFormatterResolver
{
    public static readonly RocketPacketResolver Instance = new RocketPacketResolver();

    private RocketPacketResolver()
    {
    }

    public IMessagePackFormatter<T>? GetFormatter<T>()
    {
        if (typeof(T) == typeof(RocketLaunch))
            return (IMessagePackFormatter<T>)(object)RocketLaunchFormatter.Instance;
        if (typeof(T) == typeof(RocketDetonate))
            return (IMessagePackFormatter<T>)(object)RocketDetonateFormatter.Instance;
        return null;
    }
}

/// <summary>Shared <see cref="Vec3f"/> encoding used by packet formatters (registered in <see cref="Vec3fFormatter"/>).</summary>
internal static class RocketVec3fCodec
{
    /// <summary>
    /// Both vector helpers go through options.Resolver, so the options in use must resolve Vec3f;
    /// GetFormatterWithVerify throws if they don't.
    /// </summary>
    public static void Write(ref MessagePackWriter writer, Vec3f value, MessagePackSerializerOptions options)
        => options.Resolver.GetFormatterWithVerify<Vec3f>().Serialize(ref writer, value, options);

    public static Vec3f Read(ref MessagePackReader reader, MessagePackSerializerOptions options)
        => options.Resolver.GetFormatterWithVerify<Vec3f>().Deserialize(ref reader, options);
}

/// <summary>Array header: [RocketId, ShooterEntityId, TargetEntityId, AmmoDefinitionId, Origin, Forward, CruiseSpeed, LifetimeSeconds, BoostSpeed].</summary>
internal sealed class RocketLaunchFormatter : IMessagePackFormatter<RocketLaunch>
{
    public static readonly RocketLaunchFormatter Instance = new RocketLaunchFormatter();
    private const int FieldCount = 9;

    /// <summary>
    /// A null packet becomes a single nil instead of an array.
    /// </summary>
    public void Serialize(ref MessagePackWriter w, RocketLaunch? v, MessagePackSerializerOptions o)
    {
        if (v == null) { w.WriteNil(); return; }
        w.WriteArrayHeader(FieldCount);
        w.Write(v.RocketId);
        w.Write(v.ShooterEntityId);
        w.Write(v.TargetEntityId);
        w.Write(v.AmmoDefinitionId);
        RocketVec3fCodec.Write(ref w, v.Origin, o);
        RocketVec3fCodec.Write(ref w, v.Forward, o);
        w.Write(v.CruiseSpeed);
        w.Write(v.LifetimeSeconds);
        w.Write(v.BoostSpeed);
    }

    public RocketLaunch? Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
    {
        if (r.TryReadNil()) return null;
        // DepthStep raises the reader's nesting depth and throws past the configured maximum; the
        // decrement before returning restores it.
        o.Security.DepthStep(ref r);
        var n = r.ReadArrayHeader();
        RocketLaunch v = new RocketLaunch();
        // Reading is index-based. An array of 11 elements fills the nine fields and skips two. An
        // array of 5 fills only the ids and Origin, leaving Forward and the three speeds at their
        // defaults.
        for (int i = 0; i < n; i++)
        {
            switch (i)
            {
                case 0: v.RocketId = r.ReadInt32(); break;
                case 1: v.ShooterEntityId = r.ReadInt32(); break;
                case 2: v.TargetEntityId = r.ReadInt32(); break;
                case 3: v.AmmoDefinitionId = r.ReadInt32(); break;
                case 4: v.Origin = RocketVec3fCodec.Read(ref r, o); break;
                case 5: v.Forward = RocketVec3fCodec.Read(ref r, o); break;
                case 6: v.CruiseSpeed = r.ReadSingle(); break;
                case 7: v.LifetimeSeconds = r.ReadSingle(); break;
                case 8: v.BoostSpeed = r.ReadSingle(); break;
                default: r.Skip(); break;
            }
        }
        r.Depth--;
        return v;
    }
}
