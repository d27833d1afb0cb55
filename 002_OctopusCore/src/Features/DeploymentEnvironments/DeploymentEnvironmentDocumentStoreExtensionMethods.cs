using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.DeploymentEnvironments;

/// <summary>
/// Both overloads read through the full table cache and match a document whose id is among the ids
/// or whose name is among the names.
/// </summary>
public static class DeploymentEnvironmentDocumentStoreExtensionMethods
{
    /// <summary>
    /// Finds StaticDeploymentEnvironments based on a list of mixed IDs and names.
    /// </summary>
    /// <param name="documentStore">The DocumentStore for the query.</param>
    /// <param name="idsOrNames">An IEnumerable of IDs or names</param>
    /// <returns>The environments matching any of the given IDs or names.</returns>
    public static async Task<StaticDeploymentEnvironment[]> FindAsync
    (
        this IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> documentStore,
        IEnumerable<DeploymentEnvironmentIdOrName> idsOrNames,
        CancellationToken cancellationToken
    )
    {
        // Each entry is treated as either an id or a name, so one call can mix both. A document
        // that matches both ways is still returned once.
        var splitEnumerable = idsOrNames.SplitIntoIdsAndNames();

        var ids = splitEnumerable.Ids;
        var names = splitEnumerable.Names;

        // An input that matches nothing is dropped without notice, so the result can be shorter
        // than the input.
        return await documentStore.WithFullTableCache().Query().Where(d => ids.Contains(d.Id) || names.Contains(d.Name)).ToArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Finds DeploymentEnvironmentBases based on a list of mixed IDs and names.
    /// </summary>
    /// <param name="documentStore">The DocumentStore for the query.</param>
    /// <param name="idsOrNames">An IEnumerable of IDs or names</param>
    /// <returns>The environments matching any of the given IDs or names.</returns>
    public static async Task<DeploymentEnvironmentBase[]> FindAsync
        (
            this IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> documentStore,
            IEnumerable<DeploymentEnvironmentIdOrName> idsOrNames,
            CancellationToken cancellationToken
        )
    {
        var splitManagedAccountsIdsAndNames = idsOrNames.SplitIntoIdsAndNames();

        var ids = splitManagedAccountsIdsAndNames.Ids;
        var names = splitManagedAccountsIdsAndNames.Names;

        return await documentStore.WithFullTableCache().Query().Where(d => ids.Contains(d.Id) || names.Contains(d.Name)).ToArrayAsync(cancellationToken);
    }
}
