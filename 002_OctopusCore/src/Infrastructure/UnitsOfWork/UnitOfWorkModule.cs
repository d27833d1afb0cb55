/*
 * Wires IUnitOfWork to UnitOfWork and IGitRefResolver to GitRefResolver in the container, both
 * with InstancePerLifetimeScopeOnly. The unit of work is also passed through
 * WatchForSuspiciousInstances.
 */
using Autofac;
using Octopus.Core.Git;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Modules;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Infrastructure.UnitsOfWork
{
    public class UnitOfWorkModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<UnitOfWork>().As<IUnitOfWork>().WatchForSuspiciousInstances().InstancePerLifetimeScopeOnly();
            builder.RegisterType<GitRefResolver>().As<IGitRefResolver>().InstancePerLifetimeScopeOnly();
        }
    }
}
