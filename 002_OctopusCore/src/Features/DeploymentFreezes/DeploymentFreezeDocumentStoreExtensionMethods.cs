using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;

namespace Octopus.Core.Features.DeploymentFreezes;

public static class DeploymentFreezeDocumentStoreExtensionMethods
{
    /// <summary>
    /// The freezes whose names contain any of the given names, ignoring case; blank names match
    /// nothing, and each freeze is returned once however many names it matches.
    /// </summary>
    public static async Task<IReadOnlyList<DeploymentFreeze>> FindByPartialNameAsync(this IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> store, string[] names, CancellationToken cancellationToken)
    {
        var partialNames = names.Where(n => !string.IsNullOrWhiteSpace(n)).ToArray();
        if (partialNames.Length == 0)
            return [];

        var freezes = await store.Query().ToListAsync(cancellationToken);
        return freezes.Where(f => partialNames.Any(n => f.Name.Contains(n, StringComparison.OrdinalIgnoreCase))).ToList();
    }
}
