/*
 * Runs a long-running migration by resolving ILongRunningDataMigration closed over the state's
 * runtime type from the Autofac scope, then invoking its Execute by reflection and awaiting the
 * returned task.
 */
using Autofac;
using Octopus.Core.Model.DataMigrations;

namespace Octopus.Core.Features.DataMigrations;

public class MigrationExecutor : IMigrationExecutor
{
    readonly ILifetimeScope lifetimeScope;

    public MigrationExecutor(ILifetimeScope lifetimeScope)
    {
        this.lifetimeScope = lifetimeScope;
    }

    public async Task<DataMigrationResult> Execute(DataMigrationState state, CancellationToken cancellationToken)
    {
        var migrationType = typeof(ILongRunningDataMigration<>).MakeGenericType(state.GetType());
        var migration = lifetimeScope.Resolve(migrationType);
        return await (Task<DataMigrationResult>)migrationType.GetMethod("Execute")!.Invoke(migration, [state, cancellationToken]);
    }
}
