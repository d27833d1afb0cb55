/*
 * Shared filter fields for server task queries, inherited by ListServerTasksRequest. Every field
 * is optional. String, nullable and SpaceId fields start unset, while Name, Ids and States start
 * as empty arrays, so they are null only if a caller assigns null. Each date field comes in a From
 * and To pair for completion, queue and start time.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    public abstract class ServerTasksFilters
    {
        [Optional]
        public SpaceId SpaceId { get; set; }

        [Optional]
        public string Environment { get; set; }

        [Optional]
        public string Project { get; set; }

        [Optional]
        public string PartialName { get; set; }

        [Optional]
        public bool? Active { get; set; }

        [Optional]
        public string Node { get; set; }

        [Optional]
        public bool? Running { get; set; }

        [Optional]
        public bool? HasPendingInterruptions { get; set; }

        [Optional]
        public bool? HasWarningsOrErrors { get; set; }
        
        [Optional]
        public string Tenant { get; set; }

        [Optional]    
        public string TenantTag { get; set; }

        [Optional]
        public string Runbook { get; set; }

        [Optional]
        public string Description { get; set; }

        /// <summary>
        /// Each range is split into separate nullable From and To values, so a caller can supply
        /// either bound alone.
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

        /// <summary>
        /// Unlike the single-valued string filters, these three take several values at once and
        /// default to an empty array instead of null.
        /// </summary>
        [Optional]
        public IReadOnlyCollection<string> Name { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<string> Ids { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<string> States { get; set; } = Array.Empty<string>();

        [Optional]
        public string Batch { get; set; }
    }
}
