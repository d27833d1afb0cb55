/*
 * Maps a stored tenant to its API resource in one pass. Scalar fields are copied, and
 * project-to-environment links are rebuilt as reference collections. Tag ids are translated to
 * canonical tag names. API, variables, web and logo links are attached using the tenant's space
 * and id.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.Mapping;

public class CreateTenantResourceFromTenant : ICreateTenantResourceFromTenant
{
    readonly ICanonicalTagNameMapper canonicalTagNameMapper;

    public CreateTenantResourceFromTenant(ICanonicalTagNameMapper canonicalTagNameMapper)
    {
        this.canonicalTagNameMapper = canonicalTagNameMapper;
    }

    public TenantResource Create(Tenant source)
    {
        var metaData = source.GetMetadata();
        var target = new TenantResource
        {
            Id = source.Id,
            Slug = source.Slug,
            IsDisabled = source.IsDisabled,
            ClonedFromTenantId = source.ClonedFromTenantId,
            Description = source.Description,
            Name = !string.IsNullOrEmpty(source.Name) ? source.Name : string.Empty,
            ProjectEnvironments = source.GetProjectEnvironments().ToDictionary(kv => kv.Key, kv => new ReferenceCollection<DeploymentEnvironmentId>(kv.Value)),
            SpaceId = source.SpaceId,
            LastModifiedBy = metaData.LastModifiedBy,
            LastModifiedOn = metaData.LastModifiedOn,
            Icon = source.Icon == null ? null : new IconResource(source.Icon.Id, source.Icon.Color)
        };

        // Tag ids for which the mapper returns null are dropped by WhereNotNull, so the resource
        // can list fewer tags than the tenant holds.
        target.TenantTags.ReplaceAll(source.GetTenantTags()
            .Select(t => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t))
            .WhereNotNull());

        var tenantLinks = Route.Api.ForSpace(source.SpaceId).Tenants;
        var tenantWebLinks = Route.Web.ForSpace(source.SpaceId).Tenants;
        // The API and web routes are both resolved with the tenant's id. Self points at the API
        // get route, and Web points at the web show page.
        target.Links = LinkCollection.Self(UrlTemplate.Resolve(tenantLinks.Get, new { id = source.Id }))
            .Add("Variables", UrlTemplate.Resolve(tenantLinks.Variables, new { id = source.Id }))
            .Add("Web", UrlTemplate.Resolve(tenantWebLinks.Show, new { id = source.Id }))
            .Add("Logo", source.GenerateLogoUrl());

        return target;
    }
}
