/*
 * Identifier for event retention runs, a prefixed numeric string tiny type using prefix
 * "EventRetentionRuns-".
 */
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.EventRetention.MessageContracts
{
    public class EventRetentionRunId : PrefixedNumericStringTinyType, IIdTinyType
    {
        public EventRetentionRunId(string value) : base(value, "EventRetentionRuns-")
        {
        }
    }
}
