/*
 * Base for checks defined by one SQL query, paired with a ranking of check types. Execute runs the
 * subclass Query, turns each returned row into a message through Map, succeeds when no rows come
 * back, and otherwise fails with an explanatory line placed first. SqlQueryCheckOrder gives each
 * listed check type its position in the array. Any other type gets 100, a larger number than any
 * listed type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Octopus.Core.Persistence.Database;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;

namespace CalvaDor.Orchestration.ServerTasks.SystemIntegrityCheck.Checks;

public abstract class SqlQueryCheckBase : ISystemIntegrityCheck
{
    public abstract string Description { get; }

    protected abstract string Query { get; }

    protected abstract string Map(IDataReader dr);

    public virtual IResult Execute(OctopusDbContext dbContext)
    {
        List<string> errors = new List<string>();
        dbContext.Database.ExecuteReader(Query, (IDataReader dr) =>
        {
            while (dr.Read())
            {
                errors.Add(Map(dr));
            }
        });
        if (errors.None()) return Result.Success();
        // The header is inserted only after the empty test, so a passing check returns no text.
        errors.Insert(0, "One or more data inconsistencies have been found, most likely due to a bug. Please contact Octopus support (https://vendor.example/support) and send us the log of this task (Download link above).");

        return Result.Failed(errors);
    }
}

internal static class SqlQueryCheckOrder
{
    private static Type[] order = new[]
    {
        // Run the schema change only first, as it's very fast
        typeof(SchemaHasNotChangedCheck),

        // We could have issues with the database statistics long term so want to alert this issue early
        typeof(DatabaseStatisticsCheck),

        typeof(ReleaseChannelBelongsToProject), typeof(OrphanedTenantDeploymentCheck),
        typeof(OrphanedChannelCheck), typeof(OrphanedReleaseCheck),
        typeof(OnlyOneUnfrozenDeploymentProcessPerProjectCheck)
    };

    internal static int GetOrder(Type type)
    {
        if (!order.Contains(type))
        {
            // Unlisted types share 100, so they rank after all seven listed types (positions 0–6)
            // but not against each other.
            return 100;
        }

        return Array.IndexOf(order, type);
    }
}
