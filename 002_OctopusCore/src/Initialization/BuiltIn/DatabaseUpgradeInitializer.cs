/*
 * Brings the database schema up to date by building the default upgrade coordinator for the
 * store's connection string, running its upgrade, and disposing the coordinator.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Diagnostics;
using Octopus.Upgraders;

namespace Octopus.Core.Initialization.BuiltIn;

public class DatabaseUpgradeInitializer : IInitializeRelationalStore
{
    readonly DatabaseUpgradeScriptDependencies upgradeScriptDependencies;

    public DatabaseUpgradeInitializer(DatabaseUpgradeScriptDependencies upgradeScriptDependencies)
    {
        this.upgradeScriptDependencies = upgradeScriptDependencies;
    }

    public ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using (var upgrader = DatabaseUpgradeCoordinatorFactory.BuildDefault(store.ConnectionString, upgradeScriptDependencies))
        {
            // The upgrade runs synchronously on the calling thread, so the completed ValueTask is
            // returned only after it finishes, and a failure surfaces as a thrown exception.
            upgrader.Upgrade(cancellationToken);
        }
        return ValueTask.CompletedTask;
    }
}
