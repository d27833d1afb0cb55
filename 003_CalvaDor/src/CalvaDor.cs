/*
 * Exposes the server's own assembly for code that reflects over it.
 */
using System.Reflection;

namespace CalvaDor
{
    public static class CalvaDorServer
    {
        public static readonly Assembly Assembly = typeof(CalvaDorServer).Assembly;
    }
}
