/*
 * Maps an AuthSuccess to a four-element MessagePack array and back again by array position:
 * account id, access token, refresh token, then expiry in seconds. Serialize and Deserialize share
 * that index layout. Deserialize also accepts arrays that are shorter or longer, leaving missing
 * properties at their defaults and skipping surplus values.
 */
using System;
using VelteDor.Shared.Protocol.Messages;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class AuthSuccessFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.AuthSuccess>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.AuthSuccess value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            writer.WriteArrayHeader(4);
            // The Guid has no direct writer call, so it goes through the resolver's Guid
            // formatter, which decides its wire form.
            formatterResolver.GetFormatterWithVerify<Guid>().Serialize(ref writer, value.AccountId, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.AccessToken, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RefreshToken, options);
            // This is written as a plain integer and read back with ReadInt32 at index 3, so the
            // value must fit a 32-bit int.
            writer.Write(value.ExpiresInSeconds);
        }

        public global::VelteDor.Shared.Protocol.Messages.AuthSuccess Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            // The header count, not the type's four properties, bounds the loop. A sender that
            // writes only three values leaves ExpiresInSeconds at 0.
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.AuthSuccess result = new global::VelteDor.Shared.Protocol.Messages.AuthSuccess();
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        result.AccountId = formatterResolver.GetFormatterWithVerify<Guid>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        result.AccessToken = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        result.RefreshToken = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        result.ExpiresInSeconds = reader.ReadInt32();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Pairs with DepthStep above; without it the depth count would keep growing across
            // sibling objects and could trip the limit.
            reader.Depth--;
            return result;
        }
    }
}
