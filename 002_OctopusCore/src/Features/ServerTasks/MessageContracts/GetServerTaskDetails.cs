/*
 * Contracts for reading a server task together with its activity log. The request names the task
 * by typed identifier and adds optional verbosity, log range and tail filters. The response wraps
 * a details resource holding the task, its log tree, the physical log size and progress.
 */
using Octopus.Core.Model.Logging;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using System.Collections.Generic;
using Octopus.Core.Resources;
using Octopus.Core.Util.OctopusClientResourceValidation;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class GetServerTaskDetailsRequest : IRequest<GetServerTaskDetailsRequest, GetServerTaskDetailsResponse>
    {
        protected GetServerTaskDetailsRequest()
        {
        }

        public GetServerTaskDetailsRequest(ServerTaskId id) : this()
        {
            Id = id;
        }

        [Optional]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ServerTaskId Id { get; set; }

        [Optional]
        public bool? Verbose { get; set; }

        /// <summary>
        /// Ranges defaults to an empty string rather than null when the caller leaves it unset.
        /// </summary>
        [Optional]
        public string Ranges { get; set; } = string.Empty;

        /// <summary>
        /// Nullable, so an absent Tail is distinguishable from an explicit value.
        /// </summary>
        [Optional]
        public int? Tail { get; set; }
    }

    [MessageContract]
    public class GetServerTaskDetailsResponse
    {
        protected GetServerTaskDetailsResponse()
        {
        }

        public GetServerTaskDetailsResponse(TaskDetailsResource resource) : this()
        {
            Resource = resource;
        }

        [Required]
        public TaskDetailsResource Resource { get; set; } = default!;
    }

    [MessageContract]
    public class TaskDetailsResource : Resource
    {
        public TaskResource Task { get; set; } = default!;

        /// <summary>
        /// Records that the client library models this list as IList&lt;ActivityElement&gt; instead
        /// of the server's log tree node type.
        /// </summary>
        [OctopusClientUsesDifferentDataType("IList<ActivityElement>", "The reason for this has been lost in the dimness of time")]
        public IList<ActivityLogTreeNode> ActivityLogs { get; set; } = default!;

        public long PhysicalLogSize { get; set; }
        public TaskProgress Progress { get; set; }
    }
}
