/*
 * Extension methods that narrow a sequence of Tenant records by project, environment, tenant id,
 * clone source, tags, name and disabled flag. Filters whose criterion is null or empty return the
 * input unchanged, so they can be chained freely. FilterBy chains them from a
 * TenantsOverviewFilter and then sorts by name. The tag filters group requested tags by tag set: a
 * tenant must hold at least one tag from every named set. Several of these filters switch to
 * in-memory evaluation through AsEnumerable, and any later filters in the chain then also run in
 * memory.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using static Octopus.CoreUtilities.Extensions.EnumerableExtensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants;

public static class TenantFilterExtensionMethods
{
    public static IQueryable<Tenant> FilterToProjectRunbook(this IQueryable<Tenant> tenants, Runbook runbook)
    {
        // When the runbook's mode rules out tenanted deployments, the result is a new empty
        // in-memory queryable rather than a filter on tenants, so it is detached from the source's
        // query provider. Otherwise a tenant qualifies when any of its project links names the
        // runbook's project.
        if (!runbook.MultiTenancyMode.CanPerformTenantedDeployments())
        {
            return Enumerable.Empty<Tenant>().AsQueryable();
        }

        return tenants.Where(
            row => row.ProjectEnvironments.Any(pe =>
                pe.ProjectId == runbook.ProjectId));
    }

    public static IQueryable<Tenant> FilterByProjectId(this IQueryable<Tenant> tenants, ProjectId? projectId)
    {
        if (projectId == null)
        {
            return tenants;
        }

        return tenants.Where(row => row.ProjectEnvironments.Any(pe => pe.ProjectId == projectId));
    }

    /// <summary>
    /// Keeps only the tenants with the given ids; an empty id list keeps none.
    /// </summary>
    public static IQueryable<Tenant> FilterByTenantIds(this IQueryable<Tenant> tenants, IEnumerable<TenantId> tenantIds)
    {
        // The ids are materialised once, so the predicate tests against a fixed list. An empty
        // list makes Contains false for every row.
        var ids = tenantIds.Select(id => id.Value).ToList();
        return tenants.Where(row => ids.Contains(row.Id));
    }

    public static IQueryable<Tenant> FilterByExcludedProjectId(this IQueryable<Tenant> tenants, ProjectId? projectId)
    {
        if (projectId == null)
        {
            return tenants;
        }

        // All is true for a tenant with no project links, so such tenants pass this exclusion
        // along with those linked only to other projects.
        return tenants.Where(row => row.ProjectEnvironments.All(pe => pe.ProjectId != projectId));
    }

    public static IQueryable<Tenant> FilterByEnvironmentId(
        this IQueryable<Tenant> tenants,
        DeploymentEnvironmentId? environmentId)
    {
        if (environmentId == null)
        {
            return tenants;
        }

        // A tenant qualifies when any one of its project links lists the environment, whichever
        // project that link belongs to.
        return tenants.Where(t => t.ProjectEnvironments.Any(e => e.DeploymentEnvironmentIds.Contains(environmentId)));
    }

    public static IQueryable<Tenant> FilterByExcludedEnvironmentId(
        this IQueryable<Tenant> tenants,
        DeploymentEnvironmentId? environmentId)
    {
        if (environmentId == null)
        {
            return tenants;
        }

        // As with the project exclusion, a tenant with no project links is kept, because All over
        // an empty set is true.
        return tenants.Where(t =>
            t.ProjectEnvironments.All(e => !e.DeploymentEnvironmentIds.Contains(environmentId)));
    }

    public static IQueryable<Tenant> FilterByClonedFromTenantId(this IQueryable<Tenant> tenants, string? clonedFromTenantId)
    {
        // Null and the empty string both mean no filter.
        if (string.IsNullOrEmpty(clonedFromTenantId))
            return tenants;

        return tenants.Where(t => t.ClonedFromTenantId == clonedFromTenantId);
    }

    public static IQueryable<Tenant> FilterByTags(
        this IQueryable<Tenant> tenants,
        TagCanonicalId[]? tags)
    {
        if (tags.IsNullOrEmpty())
        {
            return tenants;
        }

        // The requested tags become one array of tag values per tag set. For example,
        // TagSets-1/Tags-1, TagSets-1/Tags-2 and TagSets-2/Tags-3 give [[Tags-1, Tags-2],
        // [Tags-3]]. A tenant holding Tags-2 and Tags-3 passes, while one holding only Tags-1
        // fails.
        var tenantTagIds = tags.GroupBy(t => t.TagSetId).Select(t => t.Select(v => v.Value).ToArray())
            .ToArray();

        // AsEnumerable pulls every tenant that survived earlier filters into memory. The returned
        // queryable wraps that in-memory sequence, so filters applied after this one no longer
        // reach the source provider.
        return tenants.AsEnumerable().Where(tenant =>
            tenantTagIds.All(t => t.Any(v => tenant.TenantTags.Any(tag => v == tag.TagId)))
        ).AsQueryable();
    }

    /// <summary>
    /// Keeps tenants named in tenantIds or matching the tags by the rule of FilterByTags; no tags
    /// adds no tenant. Runs in memory.
    /// </summary>
    public static IQueryable<Tenant> FilterByTenantIdsOrTags(this IQueryable<Tenant> tenants, string[] tenantIds, TagCanonicalId[] tags)
    {
        var tenantTagIds = tags.GroupBy(t => t.TagSetId).Select(t => t.Select(v => v.Value).ToArray())
            .ToArray();

        // The Length check is needed because All over an empty array is true. Without it, passing
        // no tags would keep every tenant instead of only those named in tenantIds.
        return tenants.AsEnumerable().Where(tenant =>
            tenantIds.Contains(tenant.Id) ||
            (tenantTagIds.Length > 0 && tenantTagIds.All(t => t.Any(v => tenant.TenantTags.Any(tag => v == tag.TagId))))
        ).AsQueryable();
    }

    /// <summary>
    /// The in-memory form of FilterByTags for tags given as canonical id strings such as
    /// "TagSets-1/Tags-2": a tenant must hold at least one of the given tags of every tag set named.
    /// No tags keeps every tenant.
    /// </summary>
    public static IEnumerable<Tenant> FilterByTenantTags(this IEnumerable<Tenant> tenants, string[]? tags)
    {
        if (tags.IsNullOrEmpty())
        {
            return tenants;
        }

        // Each string is converted to a TagCanonicalId so the same per-tag-set grouping as the
        // queryable overload applies.
        var tenantTagIds = tags!.Select(t => new TagCanonicalId(t)).GroupBy(t => t.TagSetId).Select(t => t.Select(v => v.Value).ToArray())
            .ToArray();

        return tenants.Where(tenant =>
            tenantTagIds.All(t => t.Any(v => tenant.TenantTags.Any(tag => v == tag.TagId))));
    }

    public static IQueryable<Tenant> FilterByExcludedTags(
        this IQueryable<Tenant> tenants,
        TagCanonicalId[]? tags)
    {
        if (tags.IsNullOrEmpty())
        {
            return tenants;
        }

        var tenantTagIds = tags
            .Select(t => t.Value)
            .ToArray();

        // No grouping by tag set happens here. Holding any single listed tag, from any set,
        // removes the tenant.
        return tenants.Where(tenant => !tenant.TenantTags.Any(tag => tenantTagIds.Any(t => t == tag.TagId)));
    }

    private static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> expression1,
        Expression<Func<T, bool>> expression2)
    {
        // The second predicate is invoked with the first one's parameters, and the combined lambda
        // reuses those parameters, so both predicates must be over the same T. And does the same
        // with AndAlso.
        var invokedExpr = Expression.Invoke(expression2, expression1.Parameters);
        return Expression.Lambda<Func<T, bool>>
            (Expression.OrElse(expression1.Body, invokedExpr), expression1.Parameters);
    }

    private static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> expression1,
        Expression<Func<T, bool>> expression2)
    {
        var invokedExpr = Expression.Invoke(expression2, expression1.Parameters);
        return Expression.Lambda<Func<T, bool>>
            (Expression.AndAlso(expression1.Body, invokedExpr), expression1.Parameters);
    }

    public static IEnumerable<Tenant> FilterByTags(this IEnumerable<Tenant> tenants, string[]? tags,
        TagTesterFactory tagTesterFactory)
    {
        if (tags.IsNullOrEmpty())
        {
            return tenants;
        }

        // The requested tags are converted once per call and shared by the test of every tenant.
        var tagsWithCanonicalIdOrName = tags.Select(v => v.ToTagCanonicalIdOrName()).ToReferenceCollection();

        return tenants.Where(t => IsTenantWithValidTags(t, tagsWithCanonicalIdOrName, tagTesterFactory));
    }

    public static IAsyncEnumerable<Tenant> FilterByTagsAsync(this IAsyncEnumerable<Tenant> tenants, string[]? tags,
        TagTesterFactory tagTesterFactory)
    {
        if (tags.IsNullOrEmpty())
        {
            return tenants;
        }

        var tagsWithCanonicalIdOrName = tags.Select(v => v.ToTagCanonicalIdOrName()).ToReferenceCollection();

        return tenants.Where(t => IsTenantWithValidTags(t, tagsWithCanonicalIdOrName, tagTesterFactory));
    }

    static bool IsTenantWithValidTags(Tenant tenant, ReferenceCollection<TagCanonicalIdOrName> tagsWithCanonicalIdOrName, TagTesterFactory tagTesterFactory)
    {
        // Once tags are requested, a tenant with no tags can never match.
        if (tenant.TenantTags.IsNullOrEmpty())
        {
            return false;
        }

        var tenantTags = tenant.GetTenantTags().Select(tt => tt.ToTagCanonicalIdOrName()).ToArray();
        // The tester is built from this tenant's own tags and then asked whether the requested
        // tags' rules hold for it.
        var tester = tagTesterFactory.For(tenantTags);
        return tester.AreRulesSatisfied(tagsWithCanonicalIdOrName);
    }

    public static IQueryable<Tenant> FilterByExcludedPartialName(this IQueryable<Tenant> query, string partialName)
    {
        if (!string.IsNullOrEmpty(partialName))
        {
            // Names containing the text are dropped. A null or empty partialName leaves the query
            // untouched.
            return query.Where(x => x.Name.Contains(partialName) == false);
        }

        return query;
    }

    public static IQueryable<Tenant> FilterByDisabled(this IQueryable<Tenant> tenants, bool? isDisabled)
    {
        if (isDisabled.HasValue)
        {
            // A null isDisabled keeps all tenants. A true or false value keeps only tenants with
            // that exact flag.
            return tenants.Where(t => t.IsDisabled == isDisabled);
        }

        return tenants;
    }

    public static IEnumerable<Tenant> FilterByDisabled(this IEnumerable<Tenant> tenants, bool? isDisabled)
    {
        if (isDisabled.HasValue)
        {
            // The global == comparison operator for non-nullable with nullable types
            // is not valid in Linq-to-sql queries where the type is a sql type
            return tenants.Where(t => t.IsDisabled == isDisabled.Value);
        }

        return tenants;
    }

    public static IAsyncEnumerable<Tenant> FilterByDisabledAsync(this IAsyncEnumerable<Tenant> tenants, bool? isDisabled)
    {
        if (isDisabled.HasValue)
        {
            // The global == comparison operator for non-nullable with nullable types
            // is not valid in Linq-to-sql queries where the type is a sql type
            return tenants.Where(t => t.IsDisabled == isDisabled.Value);
        }

        return tenants;
    }

    /// <summary>
    /// Given the filter definition, narrow down the result-set so that only the
    /// Tenant objects returned match the given criteria.
    /// </summary>
    /// <param name="query">Base query</param>
    /// <param name="filter">Definition of the filter to apply</param>
    /// <returns>New queryable derived from the input queryable, with the filters applied.</returns>
    public static IQueryable<Tenant> FilterBy(this IQueryable<Tenant> query, TenantsOverviewFilter filter)
    {
        // The filters compose on the source query up to FilterByTags. When tags are given,
        // FilterByTags switches to memory, so the excluded-tag and disabled filters and the sort
        // then run over the loaded tenants.
        var filteredProjects = query.FilterByPartialName(filter.FilterByName)
            .FilterByExcludedPartialName(filter.FilterByExcludedName)
            .FilterByProjectId(filter.FilterByProject)
            .FilterByExcludedProjectId(filter.FilterByExcludedProject)
            .FilterByEnvironmentId(filter.FilterByEnvironment)
            .FilterByExcludedEnvironmentId(filter.FilterByExcludedEnvironment)
            .FilterByTags(filter.FilterByTags)
            .FilterByExcludedTags(filter.FilterByExcludedTags)
            .FilterByDisabled(filter.FilterByDisabled)
            .AsQueryable();

        // Descending order is chosen only when SortDirection passes EqualsIgnoreCase against
        // "desc". A null SortDirection falls to false through ?? and sorts ascending by name.
        filteredProjects = (filter.SortDirection?.EqualsIgnoreCase("desc") ?? false)
            ? filteredProjects.OrderByDescending(t => t.Name)
            : filteredProjects.OrderBy(t => t.Name);

        return filteredProjects;
    }
}
