/*
 * Supplies MessagePack formatters by asking BradaZoResolverGetFormatterHelper once per type and
 * caching the result in a generic static field, so later GetFormatter calls just read it.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Formatters.Resolvers
{
    /// <summary>
    /// Custom resolver.
    /// Uses BradaZoResolverGetFormatterHelper for formatter lookup.
    /// </summary>
    public class BradaZoResolver : IFormatterResolver
    {
        public static readonly IFormatterResolver Instance = new BradaZoResolver();

        private BradaZoResolver() { }

        public MessagePack.Formatters.IMessagePackFormatter<T> GetFormatter<T>()
        {
            return FormatterCache<T>.Formatter;
        }

        private static class FormatterCache<T>
        {
            internal static readonly MessagePack.Formatters.IMessagePackFormatter<T> Formatter;

            static FormatterCache()
            {
                var formatter = BradaZoResolverGetFormatterHelper.GetFormatter(typeof(T));
                // A null from the helper leaves Formatter null, which tells MessagePack this
                // resolver does not handle T.
                if (formatter != null)
                {
                    Formatter = (MessagePack.Formatters.IMessagePackFormatter<T>)formatter;
                }
            }
        }
    }
}
