/*
 * Carries every filter, paging and output option for an events list request, and all of them are
 * optional. Collection filters default to empty arrays rather than null, because the handler calls
 * ToList on each one. The Ids string is applied by the handler through FilterByIdCsv, after the
 * other filters have been built into the query.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Events.MessageContracts
{
    [MessageContract]
    public class GetEventsRequest : IRequest<GetEventsRequest, GetEventsResponse>, IOptionalPaginationRequest
    {
        /// <summary>
        /// Defaults to true, so internal events are included unless the caller turns this off.
        /// </summary>
        [Optional]
        public bool IncludeInternalEvents { get; set; } = true;

        [Optional] 
        public SpaceId? SpaceId { get; set; }
        [Optional]
        public DateTimeOffset? From { get; set; }
        
        [Optional]
        public DateTimeOffset? To { get; set; }

        [Optional]
        public IReadOnlyCollection<string> Regarding { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<string> RegardingAny { get; set; } = Array.Empty<string>();
        
        /// <summary>
        /// The handler merges these with the single User value into one user filter.
        /// </summary>
        [Optional]
        public IReadOnlyCollection<string> Users { get; set; } = Array.Empty<string>();
        
        [Optional]
        public IReadOnlyCollection<string> Projects { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<string> Environments { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<string> EventGroups { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<string> EventCategories { get; set; } = Array.Empty<string>();

        [Optional] 
        public IReadOnlyCollection<TenantId> Tenants { get; set; } = Array.Empty<TenantId>();
        
        [Optional]
        public IReadOnlyCollection<string> Tags { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<string> DocumentTypes { get; set; } = Array.Empty<string>();

        /// <summary>
        /// The pagination attributes validate and describe Skip. The handler reads it only through
        /// GetPaginationValues.
        /// </summary>
        [Optional]
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        public int? Skip { get; set; }

        /// <summary>
        /// Ignored for CSV output, where the handler fetches every match after Skip.
        /// </summary>
        [Optional]
        [PaginationTakeValidator]
        [PaginationTakeDescription]
        public int? Take { get; set; }
        
        /// <summary>
        /// FromAutoId and ToAutoId are passed unchanged to the events query.
        /// </summary>
        [Optional]
        public long? FromAutoId { get; set; }

        [Optional]
        public long? ToAutoId { get; set; }
        
        [Optional]
        public IReadOnlyCollection<string> EventAgents { get; set; } = Array.Empty<string>();

        /// <summary>
        /// When true, the response fills EventsCsvResource and leaves PaginatedEvents null.
        /// </summary>
        [Optional]
        public bool AsCsv { get; set; }

        [Optional]
        public string? User { get; set; }
        
        /// <summary>
        /// Nullable; the handler treats null as false before the change-detail mapping.
        /// </summary>
        [Optional]
        public bool? ExcludeDifference { get; set; }

        // Note: this is an internal/experimental option used hugely inefficiently in our UI testing framework
        [Optional]
        public string? Ids { get; set; }
        
        [Optional]
        public IReadOnlyCollection<string> ProjectGroups { get; set; } = Array.Empty<string>();
    }
}
