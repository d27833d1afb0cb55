using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

static class PackageUsages
{
    /// <summary>
    /// Returns each project whose deployment process has an action that references the package,
    /// with no duplicates. An empty array means nothing refers to it.
    /// </summary>
    public static ProjectId[] GetProjectIds(string packageId, IOctopusQueryExecutor queryExecutor)
    {
        // Walks Steps, then Actions, then Packages inside the stored JSON, so a package is found
        // only at that exact nesting.
        var sql =
            @"SELECT DISTINCT OwnerId FROM [DeploymentProcess]
CROSS APPLY OPENJSON([JSON], '$.Steps') with (
    Actions nvarchar(max) AS JSON
)
CROSS APPLY OPENJSON(Actions) with (
    Packages nvarchar(max) as JSON
)
CROSS APPLY OPENJSON(Packages) with (
    PackageId nvarchar(max)
)
WHERE PackageId = {0}
AND IsFrozen = 0"; // Don't consider anything in frozen processes because it can never be used as a reason as why a package cannot be deleted 

        // Scoping is dropped so the lookup sees every process regardless of the caller's
        // permissions. The package id goes in as a query parameter rather than spliced into the
        // SQL text.
        return queryExecutor
            .WithoutScoping()
            .DbContext
            .Database
            .SqlQuery<string>(FormattableStringFactory.Create(sql, packageId))
            .Select(x => x.ToProjectId())
            .ToArray();
    }
}
