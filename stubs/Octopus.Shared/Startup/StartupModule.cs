// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Autofac;
using Octopus.Shared.Configuration;

namespace Octopus.Shared.Startup;

/// <summary>
/// What every command of a program starts from: which program it is, how it was told its instance,
/// the console, and the log-file-only logger.
/// </summary>
public class StartupModule : Module
{
    readonly ApplicationName applicationName;
    readonly StartUpInstanceRequest startUpInstanceRequest;

    public StartupModule(ApplicationName applicationName, StartUpInstanceRequest startUpInstanceRequest)
    {
        this.applicationName = applicationName;
        this.startUpInstanceRequest = startUpInstanceRequest;
    }

    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.Register(_ => applicationName).As<ApplicationName>().SingleInstance();
        builder.RegisterInstance(startUpInstanceRequest).As<StartUpInstanceRequest>();
        builder.RegisterType<ConsoleWriter>().As<IConsoleWriter>().SingleInstance();
        builder.Register(_ => LogFileOnlyLogger.Current).As<ILogFileOnlyLogger>().SingleInstance();
    }
}

/// <summary>The command line itself: finding the command named, and the help command that lists them.</summary>
public class CommandModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<CommandLocator>().As<ICommandLocator>().SingleInstance();
        builder.RegisterCommand<HelpCommand>("help", "Prints this help text", aliases: new[] { "?", "h" });
    }
}
