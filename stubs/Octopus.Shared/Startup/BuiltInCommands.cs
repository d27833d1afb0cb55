// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Reflection;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Internals.Options;
using Octopus.Shared.Services;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Shared.Startup;

/// <summary>
/// Prints the commands of the program, or the options of one command ("help run", "run --help").
/// The arguments it gets are the whole command line (without the common options), so the command
/// asked about is the first argument, or the second when the first is "help" itself.
/// </summary>
public class HelpCommand : ICommand
{
    readonly ICommandLocator commandLocator;

    public HelpCommand(ICommandLocator commandLocator)
    {
        this.commandLocator = commandLocator;
    }

    public OptionSet Options { get; } = new();
    public bool CanRunAsService => false;
    public bool ShouldWaitForUserToExit => false;
    public bool RequiresApplicationInstance => false;
    public bool SuppressConsoleLogging => true;

    public Task Start(string[] commandLineArguments, ICommandRuntime commandRuntime, OptionSet commonOptions, CancellationToken cancellationToken)
    {
        var console = commandRuntime.Console;
        var executable = ExecutableName();
        var first = commandLineArguments.FirstOrDefault()?.TrimStart('-', '/');
        var commandName = string.Equals(commandLocator.Find(first ?? string.Empty)?.Metadata.Name, "help", StringComparison.OrdinalIgnoreCase)
            ? commandLineArguments.Skip(1).FirstOrDefault()?.TrimStart('-', '/')
            : first;
        var named = string.IsNullOrWhiteSpace(commandName) ? null : commandLocator.Find(commandName);

        if (!string.IsNullOrWhiteSpace(commandName) && named == null)
        {
            console.WriteLine($"Command '{commandName}' is not supported.");
            console.WriteLine();
        }

        if (named == null)
        {
            console.WriteLine($"Usage: {executable} <command> [<options>]");
            console.WriteLine();
            console.WriteLine("Where <command> is one of: ");
            console.WriteLine();
            foreach (var command in commandLocator.List().Where(c => !c.Hidden && c.Name.Length > 0))
                console.WriteLine("  " + command.Name.PadRight(26) + " " + command.Description);
            console.WriteLine();
            console.WriteLine($"Or use help <command> for detailed help.");
            return Task.CompletedTask;
        }

        console.WriteLine($"Usage: {executable} {named.Metadata.Name} [<options>]");
        console.WriteLine();
        if (!string.IsNullOrWhiteSpace(named.Metadata.Description))
        {
            console.WriteLine(named.Metadata.Description);
            console.WriteLine();
        }

        console.WriteLine("Where [<options>] is any of: ");
        console.WriteLine();
        using var text = new StringWriter();
        try
        {
            named.Value.Options.WriteOptionDescriptions(text);
        }
        catch (Exception ex)
        {
            text.WriteLine($"      (the options of this command could not be read: {ex.GetBaseException().Message})");
        }
        console.Write(text.ToString());
        console.WriteLine();
        console.WriteLine("Or one of the common options: ");
        console.WriteLine();
        using var common = new StringWriter();
        commonOptions.WriteOptionDescriptions(common);
        console.Write(common.ToString());
        return Task.CompletedTask;
    }

    public void Stop()
    {
    }

    internal static string ExecutableName()
    {
        var path = Assembly.GetEntryAssembly()?.FullProcessPath() ?? Environment.ProcessPath ?? "program";
        return Path.GetFileNameWithoutExtension(path);
    }
}

/// <summary>Prints the version of the program.</summary>
public class VersionCommand : AbstractCommand
{
    public VersionCommand(ILogFileOnlyLogger logFileOnlyLogger) : base(logFileOnlyLogger)
    {
    }

    public override bool SuppressConsoleLogging => true;

    protected override Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(VersionCommand).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var version = assembly.GetFileVersion() ?? assembly.GetName().Version?.ToString();
        commandRuntime.Console.WriteLine(informational ?? version ?? "unknown");
        if (informational != null && version != null && !informational.StartsWith(version, StringComparison.Ordinal))
            commandRuntime.Console.WriteLine(version);
        return Task.CompletedTask;
    }
}

/// <summary>Prints the instances of the program on this machine and their settings files.</summary>
public class ListInstancesCommand : AbstractCommand
{
    readonly IApplicationInstanceStore instanceStore;

    public ListInstancesCommand(IApplicationInstanceStore instanceStore, ILogFileOnlyLogger logFileOnlyLogger) : base(logFileOnlyLogger)
    {
        this.instanceStore = instanceStore;
    }

    public override bool SuppressConsoleLogging => true;

    protected override Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
    {
        var instances = instanceStore.ListInstances();
        if (instances.Count == 0)
        {
            commandRuntime.Console.WriteLine("There are no instances on this machine.");
            return Task.CompletedTask;
        }

        foreach (var instance in instances)
            commandRuntime.Console.WriteLine($"Instance '{instance.InstanceName}' uses configuration '{instance.ConfigurationFilePath}'.");
        return Task.CompletedTask;
    }
}

/// <summary>Sets the web proxy the instance uses for its outgoing requests.</summary>
public class ProxyConfigurationCommand : AbstractStandardCommand
{
    readonly Lazy<IWritableProxyConfiguration> proxyConfiguration;
    readonly List<Action<IWritableProxyConfiguration>> changes = new();
    bool? proxyEnable;

    public ProxyConfigurationCommand(IApplicationInstanceSelector instanceSelector, Lazy<IWritableProxyConfiguration> proxyConfiguration, ILogger logger, ILogFileOnlyLogger logFileOnlyLogger)
        : base(instanceSelector, logger, logFileOnlyLogger)
    {
        this.proxyConfiguration = proxyConfiguration;
        Options.Add<bool>("proxyEnable=", "Whether to use a proxy", v => proxyEnable = v);
        Options.Add<bool>("proxyUseDefault=", "Whether to use the proxy of the system (true) or the one given by --proxyHost (false)", v => changes.Add(c => c.UseDefaultProxy = v));
        Options.Add("proxyHost=", "The host name of the proxy", v => changes.Add(c => c.CustomProxyHost = v));
        Options.Add<int>("proxyPort=", "The port of the proxy", v => changes.Add(c => c.CustomProxyPort = v));
        Options.Add("proxyUsername=", "The user name for the proxy (leave it out to use the account of the service)", v => changes.Add(c => c.CustomProxyUsername = v));
        Options.Add("proxyPassword=", "The password for the proxy", v => changes.Add(c => c.CustomProxyPassword = v), password: true);
    }

    protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
    {
        await base.Start(commandRuntime, cancellationToken);

        var configuration = proxyConfiguration.Value;
        foreach (var change in changes)
            change(configuration);
        // proxyEnable=false turns the proxy off whatever else was given with it.
        if (proxyEnable == false)
        {
            configuration.UseDefaultProxy = false;
            configuration.CustomProxyHost = string.Empty;
            configuration.CustomProxyUsername = string.Empty;
            configuration.CustomProxyPassword = string.Empty;
        }
        if (!configuration.Save())
            throw new ControlledFailureException("The proxy settings could not be saved: this instance has no settings file.");

        Logger.Information(configuration.ProxyDisabled()
            ? "The proxy is turned off."
            : configuration.UsingCustomProxy()
                ? $"The proxy {configuration.CustomProxyHost}:{configuration.CustomProxyPort} is used."
                : "The proxy of the system is used.");
    }
}

/// <summary>Installs, reconfigures, starts, stops or removes the system service that runs the instance.</summary>
public class ServiceCommand : AbstractStandardCommand
{
    readonly ApplicationName applicationName;
    readonly string serviceName;
    readonly string serviceDescription;
    readonly Assembly assemblyContainingService;
    readonly IServiceConfigurator serviceConfigurator;
    readonly ServiceConfigurationState state = new();

    public ServiceCommand(ApplicationName applicationName,
        string serviceName,
        string serviceDescription,
        Assembly assemblyContainingService,
        IServiceConfigurator serviceConfigurator,
        IApplicationInstanceSelector instanceSelector,
        ILogger logger,
        ILogFileOnlyLogger logFileOnlyLogger)
        : base(instanceSelector, logger, logFileOnlyLogger)
    {
        this.applicationName = applicationName;
        this.serviceName = serviceName;
        this.serviceDescription = serviceDescription;
        this.assemblyContainingService = assemblyContainingService;
        this.serviceConfigurator = serviceConfigurator;

        Options.Add("start", "Start the service if it is not already running", _ => state.Start = true);
        Options.Add("stop", "Stop the service if it is running", _ => state.Stop = true);
        Options.Add("reconfigure", "Reconfigure the service", _ => state.Reconfigure = true);
        Options.Add("install", "Install the service", _ => state.Install = true);
        Options.Add("uninstall", "Uninstall the service", _ => state.Uninstall = true);
        Options.Add("username=|user=", "Username to run the service under (DOMAIN\\Username format). Only used when --install or --reconfigure are used.", v => state.Username = v);
        Options.Add("password=", "Password for the username specified with --username. Only used when --install or --reconfigure are used.", v => state.Password = v, password: true);
    }

    protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
    {
        await base.Start(commandRuntime, cancellationToken);

        var instanceName = instanceSelector.Current.InstanceName
                           ?? throw new ControlledFailureException("A service runs a named instance: pass --instance.");
        var name = instanceName == ApplicationInstanceRecord.GetDefaultInstance(applicationName)
            ? serviceName
            : serviceName + ": " + instanceName;

        serviceConfigurator.ConfigureService(name, assemblyContainingService.FullProcessPath(), instanceName, serviceDescription, state);
    }
}

/// <summary>Starts the services of the instances that should be running but are not (the watchdog runs it).</summary>
public class CheckServicesCommand : AbstractCommand
{
    readonly ApplicationName applicationName;
    readonly IApplicationInstanceStore instanceStore;
    readonly IServiceConfigurator serviceConfigurator;
    readonly ILogger logger;
    string instances = "*";

    public CheckServicesCommand(ApplicationName applicationName, IApplicationInstanceStore instanceStore, IServiceConfigurator serviceConfigurator, ILogger logger, ILogFileOnlyLogger logFileOnlyLogger)
        : base(logFileOnlyLogger)
    {
        this.applicationName = applicationName;
        this.instanceStore = instanceStore;
        this.serviceConfigurator = serviceConfigurator;
        this.logger = logger;
        Options.Add("instances=", "Comma separated list of instances to be checked, or * to check all instances", v => instances = v);
    }

    protected override Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
    {
        var executable = (Assembly.GetEntryAssembly() ?? typeof(CheckServicesCommand).Assembly).FullProcessPath();
        var wanted = instances.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var selected = instanceStore.ListInstances()
            .Where(i => wanted.Contains("*") || wanted.Contains(i.InstanceName, StringComparer.OrdinalIgnoreCase))
            .ToList();

        foreach (var instance in selected)
        {
            var services = serviceConfigurator.FindServicesOfInstance(executable, instance.InstanceName);
            if (services.Count == 0)
            {
                logger.Information("The {ApplicationName} instance {InstanceName} has no service installed.", applicationName, instance.InstanceName);
                continue;
            }

            foreach (var service in services.Where(s => !serviceConfigurator.IsRunning(s)))
            {
                logger.Information("The service {ServiceName} of the instance {InstanceName} is not running; starting it.", service, instance.InstanceName);
                serviceConfigurator.Start(service);
            }
        }

        return Task.CompletedTask;
    }
}

/// <summary>Creates or removes the watchdog that runs checkservices now and then.</summary>
public class WatchdogCommand : AbstractCommand
{
    readonly ApplicationName applicationName;
    readonly Lazy<IWatchdog> watchdog;
    readonly ILogger logger;
    bool create;
    bool delete;
    int interval = 5;
    string instances = "*";

    public WatchdogCommand(ApplicationName applicationName, Lazy<IWatchdog> watchdog, ILogger logger, ILogFileOnlyLogger logFileOnlyLogger)
        : base(logFileOnlyLogger)
    {
        this.applicationName = applicationName;
        this.watchdog = watchdog;
        this.logger = logger;
        Options.Add("create", "Create the watchdog task for the given instances", _ => create = true);
        Options.Add("delete", "Delete the watchdog task for the given instances", _ => delete = true);
        Options.Add<int>("interval=", "The interval, in minutes, at which the service(s) should be checked (default: 5)", v => interval = v);
        Options.Add("instances=", "Comma separated list of instances to be checked, or * to check all instances (default: *)", v => instances = v);
    }

    protected override Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
    {
        if (create == delete)
            throw new ControlledFailureException("Use either --create or --delete.");
        if (create && interval <= 0)
            throw new ControlledFailureException("The interval must be a number of minutes greater than 0.");

        if (delete)
        {
            watchdog.Value.Delete();
            logger.Information("The {ApplicationName} watchdog was deleted.", applicationName);
        }
        else
        {
            watchdog.Value.Create(instances, interval);
            logger.Information("The {ApplicationName} watchdog checks the instances {Instances} every {Interval} minutes.", applicationName, instances, interval);
        }

        return Task.CompletedTask;
    }
}
