/*
 * Experimental request and response for listing tasks without paging: the request holds
 * single-value filters and a row limit, and the response wraps the returned tasks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ServerTasks.Bff.MessageContracts
{
    [Experimental]
    [MessageContract]
    public class ListUnpaginatedTasksBffRequest : IRequest<ListUnpaginatedTasksBffRequest, ListUnpaginatedTasksBffResponse>
    {
        /// <summary>
        /// When null, the handler reads at most 100 tasks; no other paging value exists on this
        /// request.
        /// </summary>
        [Optional]
        public int? Take { get; set; }

        [Optional]
        public SpaceId? SpaceId { get; set; }

        [Optional]
        public IReadOnlyCollection<string> Name { get; set; } = [];

        [Optional]
        public IReadOnlyCollection<string> Ids { get; set; } = [];

        [Optional]
        public IReadOnlyCollection<string> States { get; set; } = [];

        /// <summary>
        /// Environment, Project, Tenant and Runbook each hold one value; when set, the handler
        /// turns it into a one-element filter list, and null means no filter.
        /// </summary>
        [Optional]
        public string? Environment { get; set; }

        [Optional]
        public string? Project { get; set; }

        [Optional]
        public string? PartialName { get; set; }

        [Optional]
        public bool? Active { get; set; }

        [Optional]
        public string? Node { get; set; }

        [Optional]
        public bool? Running { get; set; }

        [Optional]
        public bool? HasPendingInterruptions { get; set; }

        [Optional]
        public bool? HasWarningsOrErrors { get; set; }

        [Optional]
        public string? Tenant { get; set; }

        [Optional]
        public string? Runbook { get; set; }

        [Optional]
        public string? Description { get; set; }

        /// <summary>
        /// Each From/To pair bounds one task date; either end may be omitted, and the handler
        /// copies them unchanged into the shared filters.
        /// </summary>
        [Optional]
        public DateTimeOffset? FromCompletedDate { get; set; }

        [Optional]
        public DateTimeOffset? ToCompletedDate { get; set; }

        [Optional]
        public DateTimeOffset? FromQueueDate { get; set; }

        [Optional]
        public DateTimeOffset? ToQueueDate { get; set; }

        [Optional]
        public DateTimeOffset? FromStartDate { get; set; }

        [Optional]
        public DateTimeOffset? ToStartDate { get; set; }
    }

    [Experimental]
    [MessageContract]
    public class ListUnpaginatedTasksBffResponse(PaginatedCollection<TaskResource> tasks)
    {
        /// <summary>
        /// The collection's total equals the number of tasks it holds, since the handler sets both
        /// from the same array.
        /// </summary>
        [Required]
        public PaginatedCollection<TaskResource> Tasks { get; set; } = tasks;
    }
}
