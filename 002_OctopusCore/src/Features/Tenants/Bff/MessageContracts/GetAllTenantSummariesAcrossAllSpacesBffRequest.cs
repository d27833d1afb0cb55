/*
 * Defines the request for tenant summaries across all spaces, with optional filters by name, by
 * space included or excluded, by tenant ids, by tags included or excluded, and by connected
 * projects. Each array or collection filter starts out empty rather than null, so a handler can
 * read it without a null check when the caller leaves it out.
 */
using System.ComponentModel;
using System.Collections.Generic;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts
{
    [MessageContract]
    public class GetAllTenantSummariesAcrossAllSpacesBffRequest : IRequest<GetAllTenantSummariesAcrossAllSpacesBffRequest, GetAllTenantSummariesAcrossAllSpacesBffResponse>
    {
        [Description("Filter results if name contains")]
        [Optional]
        public string FilterByName { get; set; }
        
        [Description("Filter results to tenants in space")]
        [Optional]
        public string FilterBySpace { get; set; }
        
        [Description("Filter results to tenants not in space")]
        [Optional]
        public string FilterByExcludedSpace { get; set; }

        /// <summary>
        /// The ids are passed as plain strings in the "Tenant-101" style rather than as typed ids.
        /// </summary>
        [Description("A set of Tenant IDs to retrieve TenantSummaries for. Example: Tenant-101,Tenant-201")]
        [Optional]
        public string[] Ids { get; set; } = [];

        [Description("Filter results to tenants in tenant tag")]
        [Optional]
        public TagCanonicalId[] FilterByTags { get; set; } = [];
        
        [Description("Filter results to tenants not in tenant tag")]
        [Optional]
        public TagCanonicalId[] FilterByExcludedTags { get; set; } = [];
        
        /// <summary>
        /// This filter is a read-only collection of typed project ids, not a string array like Ids.
        /// </summary>
        [Description("Filter results to tenants connected to projects")]
        [Optional]
        public IReadOnlyCollection<ProjectId> FilterByProjectIds { get; set; } = [];
    }
}
