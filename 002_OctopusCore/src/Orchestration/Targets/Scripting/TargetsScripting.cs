/*
 * Autofac module that registers ScriptOutputFilter and the Serilog data logger, each created anew
 * for every resolve.
 */
using Autofac;

namespace Octopus.Core.Orchestration.Targets.Scripting
{
    public class TargetsScripting : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ScriptOutputFilter>().AsSelf().InstancePerDependency();
            builder.RegisterType<SerilogCalamariDataLogger>().As<ICalamariDataLogger>().InstancePerDependency();
        }
    }
}
