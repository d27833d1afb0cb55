/*
 * Resolves environment and tenant references, given by id or slug, from read-only document stores.
 * Any that cannot be resolved become a single FluentValidation failure tied to the caller's field
 * name. Each loader returns a tuple. On success it holds the loaded documents and a null failure.
 * On failure it holds an empty list and the failure, so callers must check the failure before they
 * use the list. Environments get an extra check that rejects ephemeral ones. An empty environment
 * array short-circuits, but tenants short-circuit only on null.
 */
using FluentValidation.Results;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Tenants;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public static class ArgoCDGatewayRelatedDocumentLoaders
{
    /// <summary>
    /// Loads and validates a list of environments by their id or slug.
    /// </summary>
    public static async Task<(IReadOnlyList<DeploymentEnvironmentBase>, ValidationFailure?)> LoadAndValidateEnvironments(
        IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentsDocumentStore, DeploymentEnvironmentIdOrSlug[] environmentIdOrSlugs, string fieldName, CancellationToken cancellationToken
    )
    {
        // An empty request is valid and skips the store call.
        if (environmentIdOrSlugs.Length == 0)
        {
            return (Array.Empty<DeploymentEnvironmentBase>(), null);
        }

        // The store is not what reports missing references. They are found by comparing this
        // result with the request below.
        var environments = await environmentsDocumentStore.TryGetMany(environmentIdOrSlugs, cancellationToken);

        // Each loaded environment contributes both its id and its slug, so a reference matches
        // whether it named the environment by id or by slug. For example, requesting 'dev' and
        // 'prod' when only dev loads leaves just 'prod'. Except is set-based, so a duplicated
        // missing reference is reported once.
        var missingEnvironmentNames = environmentIdOrSlugs.Except(environments.SelectMany(e => new[]
            {
                e.Id.ToDeploymentEnvironmentIdOrSlug(), e.Slug.ToDeploymentEnvironmentIdOrSlug()
            }))
            .Select(idOrSlug => $"'{idOrSlug}'")
            .ToList();

        // One missing reference gets a singular message, and several are joined with commas. No
        // documents are returned in either case.
        if (missingEnvironmentNames.Count > 0)
        {
            return (Array.Empty<DeploymentEnvironmentBase>(),
                new(fieldName,
                    missingEnvironmentNames.Count == 1
                        ? $"An environment {missingEnvironmentNames[0]} was not found."
                        : $"Environments {missingEnvironmentNames.StringJoin(",")} were not found."));
        }

        // This is reached only when every reference resolved. Any ephemeral environment among them
        // fails the whole request.
        var ephemeralEnvironments = environments.OfType<EphemeralDeploymentEnvironment>().ToList();
        if (ephemeralEnvironments.Count > 0)
        {
            // The intersection with the request reports each ephemeral environment under the id or
            // slug the caller used, or under both if the caller gave both.
            var ephemeralEnvironmentNames = ephemeralEnvironments
                .SelectMany(env => new[]
                {
                    env.Id.ToDeploymentEnvironmentIdOrSlug(), env.Slug.ToDeploymentEnvironmentIdOrSlug()
                })
                .Intersect(environmentIdOrSlugs)
                .Select(idOrSlug => $"'{idOrSlug}'")
                .ToList();

            return (Array.Empty<DeploymentEnvironmentBase>(),
                new(fieldName,
                    ephemeralEnvironmentNames.Count == 1
                        ? $"An environment {ephemeralEnvironmentNames[0]} is an ephemeral environment and cannot be used."
                        : $"Environments {ephemeralEnvironmentNames.StringJoin(",")} are ephemeral environments and cannot be used."));
        }

        return (environments, null);
    }

    /// <summary>
    /// Loads and validates a list of tenants by their id or slug.
    /// </summary>
    public static async Task<(IReadOnlyList<Tenant>, ValidationFailure?)> LoadAndValidateTenants(
        IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore, TenantIdOrSlug[]? tenantIdOrSlugs, string fieldName, CancellationToken cancellationToken
    )
    {
        // Only null short-circuits here. An empty array still goes to the store.
        if (tenantIdOrSlugs is null)
        {
            return (Array.Empty<Tenant>(), null);
        }

        var tenants = await tenantsDocumentStore.TryGetMany(tenantIdOrSlugs, cancellationToken);

        // This uses the same id-or-slug matching as the environment loader. Tenants have no
        // ephemeral check, so resolving every reference is enough to succeed.
        var missingTenants = tenantIdOrSlugs.Except(tenants.SelectMany(e => new[]
            {
                e.Id.ToTenantIdOrSlug(), e.Slug.ToTenantIdOrSlug()
            }))
            .Select(idOrSlug => $"'{idOrSlug}'")
            .ToList();

        if (missingTenants.Count > 0)
        {
            return (Array.Empty<Tenant>(),
                new(fieldName,
                    missingTenants.Count == 1
                        ? $"A tenant {missingTenants[0]} was not found."
                        : $"Tenants {missingTenants.StringJoin(",")} were not found."));
        }

        return (tenants, null);
    }
}
