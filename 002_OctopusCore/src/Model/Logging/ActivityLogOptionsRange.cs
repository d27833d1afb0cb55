/*
 * Names an inclusive span of line numbers, Start through End, in the node with correlation Id,
 * whose lines must always be shown.
 */
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Model.Logging
{
    public class ActivityLogOptionsRange
    {
        public ActivityLogOptionsRange(CorrelationId id, int start, int end)
        {
            Id = id;
            Start = start;
            End = end;
        }

        public CorrelationId Id { get; }
        public int Start { get; }
        public int End { get; }
    }
}
