/*
 * Registers two logging services in the Autofac container. ISystemLog resolves to a Serilog
 * adapter whose logger carries a context property marking calls made through the legacy interface,
 * and ILogFileOnlyLogger gets one instance per lifetime scope.
 */
using Autofac;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Shared.Infrastructure.Logging;
using Octopus.Shared.Startup;

namespace Octopus.Core.Orchestration.Logging
{
    public class LegacySystemLogModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // With no lifetime given, Autofac's default builds a new adapter on each resolve, each
            // wrapping the Serilog logger resolved from the container.
            builder.Register(context => new SerilogSystemLogAdapter(context.Resolve<Serilog.ILogger>()
                    .ForContext("LegacyISystemLogNotice", "This component is using the legacy ISystemLog logger.")))
                .As<ISystemLog>();

            builder.Register(c => new LogFileOnlyLogger())
                .As<ILogFileOnlyLogger>()
                .InstancePerLifetimeScope();
        }
    }
}
