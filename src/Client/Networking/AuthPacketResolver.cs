/*
 * Supplies a fixed MessagePack formatter for each of ten authentication message types.
 * GetFormatter compares T against each type in turn and returns that type's formatter singleton.
 * For any other type it returns null, which under MessagePack's resolver contract means "not
 * handled here", so another resolver must cover everything else.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    // Pinning a resolver for the auth packets keeps their wire format deterministic.
    public sealed class AuthPacketResolver : IFormatterResolver
    {
        /// <summary>
        /// The one shared resolver. The private constructor below means no other instance can
        /// exist, so callers pass this field wherever a resolver is expected.
        /// </summary>
        public static readonly AuthPacketResolver Instance = new AuthPacketResolver();

        private AuthPacketResolver()
        {
        }

        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            if (typeof(T) == typeof(ConnectHello))
            {
                // The typeof check above proves T is ConnectHello. The compiler cannot convert a
                // concrete formatter to IMessagePackFormatter<T> for an open T, so the value is
                // boxed to object first. The same pattern repeats for each branch below.
                return (IMessagePackFormatter<T>)(object)ConnectHelloFormatter.Instance;
            }

            if (typeof(T) == typeof(CheckUsernameRequest))
            {
                return (IMessagePackFormatter<T>)(object)CheckUsernameRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(CheckUsernameResponse))
            {
                return (IMessagePackFormatter<T>)(object)CheckUsernameResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(LoginRequest))
            {
                return (IMessagePackFormatter<T>)(object)LoginRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(RegisterRequest))
            {
                return (IMessagePackFormatter<T>)(object)RegisterRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(RegisterConfirmRequest))
            {
                return (IMessagePackFormatter<T>)(object)RegisterConfirmRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(AuthSuccess))
            {
                return (IMessagePackFormatter<T>)(object)AuthSuccessFormatter.Instance;
            }

            if (typeof(T) == typeof(AuthFailure))
            {
                return (IMessagePackFormatter<T>)(object)AuthFailureFormatter.Instance;
            }

            if (typeof(T) == typeof(RefreshRequest))
            {
                return (IMessagePackFormatter<T>)(object)RefreshRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(RefreshSuccess))
            {
                return (IMessagePackFormatter<T>)(object)RefreshSuccessFormatter.Instance;
            }

            // Null tells MessagePack this resolver has no formatter for T. It is not an error.
            return null;
        }
    }
}
