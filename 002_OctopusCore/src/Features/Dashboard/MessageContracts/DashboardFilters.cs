/*
 * Optional filter fields shared by dashboard requests, which default to false, null or an empty
 * collection. In the handler, ShowAll chooses the default configuration and
 * HighestLatestVersionPerProjectAndEnvironment goes to the resource factory; the whole request
 * also reaches the configuration filterer.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Dashboard.MessageContracts
{
    public abstract class DashboardFilters
    {
        [Optional]
        public bool ShowAll { get; set; }

        [Optional]
        public ReleaseId? ReleaseId { get; set; }

        [Optional]
        public bool HighestLatestVersionPerProjectAndEnvironment { get; set; }

        [Optional]
        public IReadOnlyCollection<TenantId> SelectedTenants { get; set; } = Array.Empty<TenantId>();

        [Optional]
        public IReadOnlyCollection<TagCanonicalName> SelectedTags { get; set; } = Array.Empty<TagCanonicalName>();
    }
}
