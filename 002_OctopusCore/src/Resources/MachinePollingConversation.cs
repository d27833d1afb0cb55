/*
 * Records when a polling conversation began and the id and description of its opening message.
 */
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Resources
{
    /// <summary>
    /// Captures a polling conversation.
    /// </summary>
    public class MachinePollingConversation
    {
        public DateTime StartedAtUtc { get; set; }

        public Guid InitialMessageId { get; set; }

        public string InitialMessageDescription { get; set; } = null!;
    };
}
