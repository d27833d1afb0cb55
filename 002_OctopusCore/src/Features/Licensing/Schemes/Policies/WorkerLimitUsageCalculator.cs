/*
 * Counts enabled workers for the worker limit from their JSON records, treating a missing worker
 * table as zero, then adds numberOfWorkersToAdd; for example, 3 enabled workers with 1 to add
 * gives 4.
 */
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

public class WorkerLimitUsageCalculator
{
    static readonly string WorkersTableName = TableName.For<Worker>();

    internal static int GetUsage(IRawSqlQueryExecutor queryExecutor, int numberOfWorkersToAdd = 0)
    {
        var count = queryExecutor.TableExists(WorkersTableName)
            ? MachineUsageCalculatorUtilities.CountMachinesBasedOnJSONRecord(queryExecutor, $"SELECT [JSON] FROM [{WorkersTableName}] WHERE [{nameof(Worker.IsDisabled)}] = 0")
            : 0;

        return count + numberOfWorkersToAdd;
    }
}
