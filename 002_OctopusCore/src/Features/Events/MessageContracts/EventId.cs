/*
 * Gives event ids their own typed string id, which carries the "Events-" prefix. The extension
 * converts raw strings and passes null through.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Events.MessageContracts
{
    public class EventId : PrefixedNumericStringTinyType, IIdTinyType
    {
        public EventId(string value) : base(value, "Events-")
        {
        }
    }

    public static class EventIdExtensionMethods
    {
        /// <summary>
        /// This attribute tells the compiler that a non-null string always gives a non-null
        /// EventId.
        /// </summary>
        [return: NotNullIfNotNull("value")]
        public static EventId? ToEventId(this string? value)
        {
            return value == null ? null : new EventId(value);
        }
    }
}
