/*
 * Exercises the tenant query filters over three in-memory tenants and checks which ones each
 * filter keeps. Results are compared as concatenated names, so order counts: "AB" means A then B.
 * A tag filter needs a match in every tag set it names. Exclusion filters drop tenants with a
 * matching tag or connection. Filtering by an empty id list keeps no tenant.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model.Tenants;

namespace Octopus.Tests.Core;

public class TenantFilterTests
{
    // A: project 1 in environment 1; B: project 2 in environment 2; C: no project.
    static readonly IQueryable<Tenant> Tenants = new[]
    {
        NewTenant("A", ["Region/EU", "Tier/Gold"], "Projects-1", "Environments-1"),
        NewTenant("B", ["Region/US", "Tier/Gold"], "Projects-2", "Environments-2"),
        NewTenant("C", ["Region/EU"]),
    }.AsQueryable();

    /// <summary>
    /// Builds a tenant whose id is Tenants- plus its name. When a project is given, the tenant is
    /// connected to it in one environment, so an environment must be given as well.
    /// </summary>
    static Tenant NewTenant(string name, string[] tags, string? project = null, string? environment = null)
    {
        var tenant = new Tenant(new SpaceId("Spaces-1"), new TenantId("Tenants-" + name), name, "tenant-" + name.ToLowerInvariant());
        tenant.ChangeTenantTags(tags);
        if (project != null)
            tenant.ConnectProject(new ProjectId(project), [new DeploymentEnvironmentId(environment!)]);
        return tenant;
    }

    /// <summary>
    /// Joins the names in sequence order, so one string comparison checks both membership and
    /// order.
    /// </summary>
    static string Names(IEnumerable<Tenant> tenants) => string.Concat(tenants.Select(t => t.Name));

    [Fact]
    public void Tag_filter_needs_one_tag_of_every_tag_set_named_while_any_excluded_tag_drops_a_tenant()
    {
        // EU and US are both Region tags, so either one satisfies Region, and Gold satisfies Tier.
        // A and B pass, but C has no Tier tag and fails.
        Assert.Equal("AB", Names(Tenants.FilterByTags([new TagCanonicalId("Region/EU"), new TagCanonicalId("Region/US"), new TagCanonicalId("Tier/Gold")])));
        Assert.Equal("AC", Names(Tenants.FilterByTenantTags(["Region/EU"])));
        Assert.Equal("C", Names(Tenants.FilterByExcludedTags([new TagCanonicalId("Tier/Gold")])));
        // A null tag list applies no filter at all.
        Assert.Equal("ABC", Names(Tenants.FilterByTags(null)));
    }

    [Fact]
    public void Project_and_environment_exclusions_keep_tenants_connected_to_nothing_and_an_empty_id_list_keeps_none()
    {
        // C is connected to no project, so excluding Projects-1 keeps it along with B.
        Assert.Equal("BC", Names(Tenants.FilterByExcludedProjectId(new ProjectId("Projects-1"))));
        Assert.Equal("AC", Names(Tenants.FilterByExcludedEnvironmentId(new DeploymentEnvironmentId("Environments-2"))));
        // Only B is connected in Environments-2. C, which has no connection, is not kept by a
        // positive filter.
        Assert.Equal("B", Names(Tenants.FilterByEnvironmentId(new DeploymentEnvironmentId("Environments-2"))));
        Assert.Equal("A", Names(Tenants.FilterByProjectId(new ProjectId("Projects-1"))));
        Assert.Equal("C", Names(Tenants.FilterByTenantIds([new TenantId("Tenants-C")])));
        Assert.Empty(Tenants.FilterByTenantIds([]));
    }
}
