/*
 * Message contracts for a command that asks to diagnose a failed deployment task, identified by
 * server task id with an optional space and retry flag; the response carries an asynchronous
 * stream of events.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ServerTasks.Bff.MessageContracts
{
    [MessageContract]
    public class DiagnoseDeploymentFailureBffResponse(IAsyncEnumerable<object> events)
    {
        [Required]
        public IAsyncEnumerable<object> Events { get; set; } = events;
    }

    [MessageContract]
    public class DiagnoseDeploymentFailureBffCommand : ICommand<DiagnoseDeploymentFailureBffCommand, DiagnoseDeploymentFailureBffResponse>
    {
        /// <summary>
        /// The parameterless constructor leaves Id null until a setter assigns it; the public
        /// constructor sets it at creation.
        /// </summary>
        protected DiagnoseDeploymentFailureBffCommand()
        {
        }

        public DiagnoseDeploymentFailureBffCommand(ServerTaskId id)
        {
            Id = id;
        }

        [Optional]
        public SpaceId? SpaceId { get; set; }

        [Required]
        public ServerTaskId Id { get; set; } = null!;

        [Optional]
        public bool? Retry { get; set; }
    }
}
