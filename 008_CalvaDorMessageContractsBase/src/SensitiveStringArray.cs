/*
 * Wraps a string array in its own type, with an extension method that turns any string sequence
 * into that wrapper.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.MessageContracts.Base
{
    public class SensitiveStringArray
    {
        public readonly string[] Value;

        public SensitiveStringArray(string[] value)
        {
            // Keeps the caller's array reference rather than a copy, so later changes to that
            // array show through Value.
            Value = value;
        }
    }

    public static class SensitiveStringArrayExtensionMethods
    {
        public static SensitiveStringArray ToSensitiveStringArray(this IEnumerable<string> value)
        {
            // ToArray enumerates the sequence once here.
            return new SensitiveStringArray(value.ToArray());
        }
    }
}
