using Autofac;
using Octopus.Shared.Diagnostics;
using Serilog;
using Serilog.Core;
using ILogger = Serilog.ILogger;

namespace Octopus.Manager.Server.Infrastructure.Logging
{
    class LoggingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // The Octopus logging library will slap a Serilog.Log.Logger in our dependency container.
            // This registration is here to safeguard in case a ILogger instance cannot be created
            // yet the Serilog.Log.Logger is registered.
            builder.Register(_ => Logger.None)
                .As<ILogger>()
                .ExternallyOwned()
                .InstancePerRootLifetimeScope();

            // One SystemLog per root scope, shared by every component that resolves it.
            builder.RegisterType<SystemLog>().As<Octopus.Diagnostics.ISystemLog>().InstancePerRootLifetimeScope();
            // Unlike the logs above, each lifetime scope gets its own instance.
            builder.Register(_ => new Octopus.Shared.Startup.LogFileOnlyLogger()).As<Octopus.Shared.Startup.ILogFileOnlyLogger>().InstancePerLifetimeScope();
        }
    }
}
