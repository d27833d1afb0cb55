/*
 * Parses enum names without regard to case and returns an enum's values as a typed array.
 */
using System;

namespace Octopus.Core.Extensions
{
    public static class EnumExtensions
    {
        public static T Parse<T>(this string value)
        {
           return (T)Enum.Parse(typeof (T), value, true);
        }

        public static T[] GetValues<T>()
        {
            return Enum.GetValues(typeof (T)) as T[];
        }
    }
}
