/*
 * Command asking that the server task with the given Id be prioritized, optionally scoped to a
 * space. Its response type has no members, so the reply carries no data.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class PrioritizeServerTaskCommand : ICommand<PrioritizeServerTaskCommand, PrioritizeServerTaskResponse>
    {
        [Required]
        public ServerTaskId Id { get; set; }

        [Optional]
        public SpaceId SpaceId { get; set; }

        public PrioritizeServerTaskCommand(ServerTaskId id)
        {
            Id = id;
        }

        protected PrioritizeServerTaskCommand()
        {
        }
    }

    /// <summary>
    /// Empty on purpose of the contract: it only marks the reply type named by the command.
    /// </summary>
    [MessageContract]
    public class PrioritizeServerTaskResponse
    {        
    }
}
