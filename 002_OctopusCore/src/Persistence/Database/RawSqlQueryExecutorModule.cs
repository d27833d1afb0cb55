using Autofac;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Database;

/// <summary>
/// Autofac module to register an IRawSqlQueryExecutor to execute SQL queries without using the EF ORM layer.
/// </summary>
public class RawSqlQueryExecutorModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // A new executor is created per resolution, reading the connection string at that moment.
        builder.Register(c => new RawSqlQueryExecutor(c.Resolve<ISqlConnectionStringProvider>().GetConnectionString()))
            .As<IRawSqlQueryExecutor>()
            .InstancePerDependency();
    }
}
