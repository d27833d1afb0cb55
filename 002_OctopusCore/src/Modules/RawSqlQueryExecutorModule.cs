/*
 * Registers the raw SQL executor, building a new one per resolution from the external database
 * connection string current at that moment.
 */
using Autofac;
using Octopus.Core.Configuration;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Modules
{
    public class RawSqlQueryExecutorModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.Register(c => new RawSqlQueryExecutor(c.Resolve<ISqlDatabaseConnectionString>().ExternalDatabaseConnectionString))
                .As<IRawSqlQueryExecutor>()
                .InstancePerDependency();
        }
    }
}
