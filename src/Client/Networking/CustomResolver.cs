/*
 * Encodes the connection handshake and the account messages as positional MessagePack arrays.
 * These cover the username check, login, registration and confirmation, auth results and token
 * refresh. Every formatter writes nil for a null message and returns null when it reads nil, and
 * most writers send null strings as empty strings. The ConnectHello and CheckUsernameResponse
 * readers check the received element count before each field, so shorter arrays leave trailing
 * fields at their defaults. The other readers read a fixed sequence after the header, and each
 * formatter exposes one shared Instance that holds no state.
 */
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Client.Networking
{
    using VelteDor.Shared.Protocol.Messages;

    internal sealed class ConnectHelloFormatter : IMessagePackFormatter<ConnectHello>
    {
        public void Serialize(ref MessagePackWriter w, ConnectHello v, MessagePackSerializerOptions o)
        {
            if (v == null)
            {
                w.WriteNil();
                return;
            }

            // There are seven slots, written in the order the reader tests them with n > 0 through
            // n > 6.
            w.WriteArrayHeader(7);
            w.Write(v.ProtocolVersion);
            w.Write(v.ClientId ?? string.Empty);
            w.Write(v.PlayerName ?? string.Empty);
            w.Write(v.RequestedSectorId);
            w.Write(v.ClientTimeMsUtc);
            // AccessToken has no empty-string substitute, so a null token goes out as nil and the
            // reader turns it back into null.
            w.Write(v.AccessToken);
            w.Write(v.TutorialInProgress);
        }

        public ConnectHello Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            if (r.TryReadNil())
            {
                return null;
            }

            // The count gates each read below. For example, with n = 5, ProtocolVersion through
            // ClientTimeMsUtc are set while AccessToken and TutorialInProgress keep their
            // defaults.
            int n = r.ReadArrayHeader();
            ConnectHello v = new ConnectHello();

            if (n > 0)
            {
                v.ProtocolVersion = r.ReadInt32();
            }

            if (n > 1)
            {
                // A nil name becomes an empty string, which matches what the writer sends for a
                // null one.
                v.ClientId = r.ReadString() ?? string.Empty;
            }

            if (n > 2)
            {
                v.PlayerName = r.ReadString() ?? string.Empty;
            }

            if (n > 3)
            {
                v.RequestedSectorId = r.ReadInt32();
            }

            if (n > 4)
            {
                v.ClientTimeMsUtc = r.ReadInt64();
            }

            if (n > 5)
            {
                // TryReadNil consumes a nil and yields null, and otherwise the string is read, so
                // a null token and an empty token stay distinct.
                v.AccessToken = r.TryReadNil() ? null : r.ReadString();
            }

            if (n > 6)
            {
                v.TutorialInProgress = r.ReadBoolean();
            }

            return v;
        }

        public static readonly ConnectHelloFormatter Instance = new ConnectHelloFormatter();
    }

    internal sealed class CheckUsernameRequestFormatter : IMessagePackFormatter<CheckUsernameRequest>
    {
        public void Serialize(ref MessagePackWriter w, CheckUsernameRequest v, MessagePackSerializerOptions o)
        {
            if (v == null)
            {
                w.WriteNil();
                return;
            }

            // There is one slot, which holds the username.
            w.WriteArrayHeader(1);
            w.Write(v.Username ?? string.Empty);
        }

        public CheckUsernameRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            if (r.TryReadNil())
            {
                return null;
            }

            // The header count goes unchecked, and the username is read from the next element.
            r.ReadArrayHeader();
            return new CheckUsernameRequest { Username = r.ReadString() ?? string.Empty };
        }

        public static readonly CheckUsernameRequestFormatter Instance = new CheckUsernameRequestFormatter();
    }

    internal sealed class CheckUsernameResponseFormatter : IMessagePackFormatter<CheckUsernameResponse>
    {
        public void Serialize(ref MessagePackWriter w, CheckUsernameResponse v, MessagePackSerializerOptions o)
        {
            if (v == null)
            {
                w.WriteNil();
                return;
            }

            // Exists and CanRegister take slots 0 and 1 and Message takes slot 2, the same
            // positions the n > k checks below use.
            w.WriteArrayHeader(3);
            w.Write(v.Exists);
            w.Write(v.CanRegister);
            // Message is written without a substitute, so null goes out as nil and the reader maps
            // it back to null.
            w.Write(v.Message);
        }

        public CheckUsernameResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            if (r.TryReadNil())
            {
                return null;
            }

            // A count of 2, for example, sets both flags and leaves Message unset.
            int n = r.ReadArrayHeader();
            CheckUsernameResponse v = new CheckUsernameResponse();

            if (n > 0)
            {
                v.Exists = r.ReadBoolean();
            }

            if (n > 1)
            {
                v.CanRegister = r.ReadBoolean();
            }

            if (n > 2)
            {
                v.Message = r.TryReadNil() ? null : r.ReadString();
            }

            return v;
        }

        public static readonly CheckUsernameResponseFormatter Instance = new CheckUsernameResponseFormatter();
    }

    internal sealed class LoginRequestFormatter : IMessagePackFormatter<LoginRequest>
    {
        public void Serialize(ref MessagePackWriter w, LoginRequest v, MessagePackSerializerOptions o)
        {
            if (v == null)
            {
                w.WriteNil();
                return;
            }

            // Username is written before password, and the reader takes them back in that order.
            w.WriteArrayHeader(2);
            w.Write(v.Username ?? string.Empty);
            w.Write(v.Password ?? string.Empty);
        }

        public LoginRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            if (r.TryReadNil())
            {
                return null;
            }

            r.ReadArrayHeader();
            // Members of an object initializer are evaluated top to bottom, and that fixes the
            // order in which the strings are read from the stream.
            return new LoginRequest
            {
                Username = r.ReadString() ?? string.Empty,
                Password = r.ReadString() ?? string.Empty
            };
        }

        public static readonly LoginRequestFormatter Instance = new LoginRequestFormatter();
    }

    internal sealed class RegisterRequestFormatter : IMessagePackFormatter<RegisterRequest>
    {
        public void Serialize(ref MessagePackWriter w, RegisterRequest v, MessagePackSerializerOptions o)
        {
            if (v == null)
            {
                w.WriteNil();
                return;
            }

            // The order username, email, password must match the initializer order in Deserialize.
            w.WriteArrayHeader(3);
            w.Write(v.Username ?? string.Empty);
            w.Write(v.Email ?? string.Empty);
            w.Write(v.Password ?? string.Empty);
        }

        public RegisterRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            if (r.TryReadNil())
            {
                return null;
            }

            r.ReadArrayHeader();
            // The three strings are read in write order, and nil values become empty strings.
            return new RegisterRequest
            {
                Username = r.ReadString() ?? string.Empty,
                Email = r.ReadString() ?? string.Empty,
                Password = r.ReadString() ?? string.Empty
            };
        }

        public static readonly RegisterRequestFormatter Instance = new RegisterRequestFormatter();
    }

    internal sealed class RegisterConfirmRequestFormatter : IMessagePackFormatter<RegisterConfirmRequest>
    {
        public void Serialize(ref MessagePackWriter w, RegisterConfirmRequest v, MessagePackSerializerOptions o)
        {
            if (v == null)
            {
                w.WriteNil();
                return;
            }

            // Email comes first and the confirmation code second.
            w.WriteArrayHeader(2);
            w.Write(v.Email ?? string.Empty);
            w.Write(v.Code ?? string.Empty);
        }

        public RegisterConfirmRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            if (r.TryReadNil())
            {
                return null;
            }

            r.ReadArrayHeader();
            return new RegisterConfirmRequest
            {
                Email = r.ReadString() ?? string.Empty,
                Code = r.ReadString() ?? string.Empty
            };
        }

        public static readonly RegisterConfirmRequestFormatter Instance = new RegisterConfirmRequestFormatter();
    }

    internal sealed class AuthSuccessFormatter : IMessagePackFormatter<AuthSuccess>
    {
        public void Serialize(ref MessagePackWriter w, AuthSuccess v, MessagePackSerializerOptions o)
        {
            if (v == null)
            {
                w.WriteNil();
                return;
            }

            // There are four slots, holding the account id, the access token, the refresh token
            // and the expiry in seconds.
            w.WriteArrayHeader(4);
            // The Guid is encoded by whichever Guid formatter the options' resolver provides, and
            // GetFormatterWithVerify throws if none is registered. The reader must use a resolver
            // that decodes Guids the same way.
            o.Resolver.GetFormatterWithVerify<System.Guid>().Serialize(ref w, v.AccountId, o);
            w.Write(v.AccessToken ?? string.Empty);
            w.Write(v.RefreshToken ?? string.Empty);
            w.Write(v.ExpiresInSeconds);
        }

        public AuthSuccess Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            if (r.TryReadNil())
            {
                return null;
            }

            r.ReadArrayHeader();
            // The account id is read first through the same Guid formatter lookup, ahead of the
            // strings, which matches the write order.
            return new AuthSuccess
            {
                AccountId = o.Resolver.GetFormatterWithVerify<System.Guid>().Deserialize(ref r, o),
                AccessToken = r.ReadString() ?? string.Empty,
                RefreshToken = r.ReadString() ?? string.Empty,
                ExpiresInSeconds = r.ReadInt32()
            };
        }

        public static readonly AuthSuccessFormatter Instance = new AuthSuccessFormatter();
    }

    internal sealed class AuthFailureFormatter : IMessagePackFormatter<AuthFailure>
    {
        public void Serialize(ref MessagePackWriter w, AuthFailure v, MessagePackSerializerOptions o)
        {
            if (v == null)
            {
                w.WriteNil();
                return;
            }

            // The reason code comes before the message, and both are written as strings.
            w.WriteArrayHeader(2);
            w.Write(v.ReasonCode ?? string.Empty);
            w.Write(v.Message ?? string.Empty);
        }

        public AuthFailure Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            if (r.TryReadNil())
            {
                return null;
            }

            r.ReadArrayHeader();
            return new AuthFailure
            {
                ReasonCode = r.ReadString() ?? string.Empty,
                Message = r.ReadString() ?? string.Empty
            };
        }

        public static readonly AuthFailureFormatter Instance = new AuthFailureFormatter();
    }

    internal sealed class RefreshRequestFormatter : IMessagePackFormatter<RefreshRequest>
    {
        public void Serialize(ref MessagePackWriter w, RefreshRequest v, MessagePackSerializerOptions o)
        {
            if (v == null)
            {
                w.WriteNil();
                return;
            }

            // The single slot holds the refresh token, and a null token is sent as an empty
            // string.
            w.WriteArrayHeader(1);
            w.Write(v.RefreshToken ?? string.Empty);
        }

        public RefreshRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            if (r.TryReadNil())
            {
                return null;
            }

            r.ReadArrayHeader();
            return new RefreshRequest { RefreshToken = r.ReadString() ?? string.Empty };
        }

        public static readonly RefreshRequestFormatter Instance = new RefreshRequestFormatter();
    }

    internal sealed class RefreshSuccessFormatter : IMessagePackFormatter<RefreshSuccess>
    {
        public void Serialize(ref MessagePackWriter w, RefreshSuccess v, MessagePackSerializerOptions o)
        {
            if (v == null)
            {
                w.WriteNil();
                return;
            }

            // There are three slots, and ExpiresInSeconds comes last, written as an integer and
            // read with ReadInt32.
            w.WriteArrayHeader(3);
            w.Write(v.AccessToken ?? string.Empty);
            w.Write(v.RefreshToken ?? string.Empty);
            w.Write(v.ExpiresInSeconds);
        }

        public RefreshSuccess Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            if (r.TryReadNil())
            {
                return null;
            }

            // The header count goes unchecked, and the two tokens and then the expiry are read in
            // write order.
            r.ReadArrayHeader();
            return new RefreshSuccess
            {
                AccessToken = r.ReadString() ?? string.Empty,
                RefreshToken = r.ReadString() ?? string.Empty,
                ExpiresInSeconds = r.ReadInt32()
            };
        }

        public static readonly RefreshSuccessFormatter Instance = new RefreshSuccessFormatter();
    }
}
