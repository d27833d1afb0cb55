/*
 * Registers ILogger so that each resolution gets a fresh Serilog logger tagged with the resolving
 * container's ContainerProvenance. Load registers nothing when ModuleGuard.Add returns false.
 */
using Autofac;
using Octopus.Core.Infrastructure.ResolutionTracking;
using Serilog;

namespace Octopus.Core
{
    public class CoreLoggingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            if (!ModuleGuard.Add(builder, this)) return;
            base.Load(builder);

            builder.Register(c => Log.Logger.ForContext("ContainerProvenance", c.Resolve<ContainerProvenance>().ToString())).As<ILogger>()
                .InstancePerDependency();
        }
    }
}
