/*
 * Builds the API resource for an insights report from its stored model. Tenant tag ids are turned
 * into canonical tag names through the injected mapper, and any id the mapper cannot resolve is
 * dropped without error. Environment groups are rebuilt as resource objects, and the other fields
 * are copied. The resource gets a self link and a Logo link whose cacheBuster parameter comes from
 * CacheBuster.MakeKey on the report, so the logo URL changes whenever that key changes.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Model.Insights;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Mapping.Mappings.InsightsReportMappings
{
    public class CreateInsightsReportResourceFromInsightsReport : ICreateInsightsReportResourceFromInsightsReport
    {
        /// <summary>
        /// This is the only dependency, and it is used solely to resolve tenant tag ids into names.
        /// </summary>
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public CreateInsightsReportResourceFromInsightsReport(ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }
        
        public InsightsReportResource Create(InsightsReport source)
        {
            // The tags are resolved before the resource is built, so the object initializer can
            // assign the finished reference collection.
            var tenantTagResources = source.TenantTagIds
                .Select(t =>
                {
                    // Each tag id is passed as its underlying Value. A null result means the tag
                    // could not be resolved.
                    var tagName = canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t.Value);
                    // Returning null here lets WhereNotNull discard the tag, so TenantTags can
                    // hold fewer entries than TenantTagIds. For example, three ids with one
                    // unknown yield two canonical names.
                    if (tagName == null)
                        return null;

                    return tagName.ToTagCanonicalName();
                })
                .WhereNotNull()
                .ToReferenceCollection();

            // ProjectGroupIds, ProjectIds, ChannelIds and TenantIds are assigned straight from the
            // source. Only TenantTags and EnvironmentGroups are converted.
            return new InsightsReportResource
            {
                Id = source.Id,
                SpaceId = source.SpaceId,
                Name = source.Name,
                Description = source.Description,
                ProjectGroupIds = source.ProjectGroupIds,
                ProjectIds = source.ProjectIds,
                EnvironmentGroups = source.EnvironmentGroups
                    .Select(g => new InsightsEnvironmentGroupResource(g.Name, g.Environments))
                    .ToList(),
                ChannelIds = source.ChannelIds,
                TenantIds = source.TenantIds,
                TenantTags = tenantTagResources,
                TenantMode = source.TenantMode,
                TimeZone = source.TimeZone,
                IconId = source.IconId,
                IconColor = source.IconColor,

                Links = LinkCollection
                    .Self(
                        UrlTemplate.Resolve(Route.Api.ForSpace(source.SpaceId).InsightsReports.Get,
                            new { id = source.Id }))
                    .Add("Logo", UrlTemplate.Resolve(Route.Api.ForSpace(source.SpaceId).InsightsReports.Logo,
                        new { id = source.Id, cacheBuster = CacheBuster.MakeKey(source) }))
            };
        }
    }
}
