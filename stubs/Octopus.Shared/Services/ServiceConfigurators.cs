// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Text;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Shared.Services;

/// <summary>What the service command was asked to do, in the order it is done: stop, uninstall, install, reconfigure, start.</summary>
public class ServiceConfigurationState
{
    public bool Stop { get; set; }
    public bool Uninstall { get; set; }
    public bool Install { get; set; }
    public bool Reconfigure { get; set; }
    public bool Start { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
}

/// <summary>
/// Installs the program as a system service that runs one instance ("run --instance"), and stops,
/// starts, reconfigures or removes it. The operations go through the system's own tools (sc.exe on
/// Windows, systemctl elsewhere); this process must be allowed to use them.
/// </summary>
public interface IServiceConfigurator
{
    void ConfigureService(string serviceName, string executablePath, string instanceName, string serviceDescription, ServiceConfigurationState state);

    /// <summary>The services installed to run the instance with this executable.</summary>
    IReadOnlyList<string> FindServicesOfInstance(string executablePath, string instanceName);

    bool IsRunning(string serviceName);

    void Start(string serviceName);
}

/// <summary>Shared by the configurators: runs the system tool and fails with its output when it fails.</summary>
public abstract class ServiceConfiguratorBase : IServiceConfigurator
{
    protected ServiceConfiguratorBase(ILogger logger)
    {
        Logger = logger;
    }

    protected ILogger Logger { get; }

    public void ConfigureService(string serviceName, string executablePath, string instanceName, string serviceDescription, ServiceConfigurationState state)
    {
        var installed = IsInstalled(serviceName);
        if (state.Stop && installed)
        {
            Logger.Information("Stopping service {ServiceName}", serviceName);
            StopService(serviceName);
        }
        if (state.Uninstall && installed)
        {
            Logger.Information("Removing service {ServiceName}", serviceName);
            UninstallService(serviceName);
            installed = false;
        }
        if (state.Install && !installed)
        {
            Logger.Information("Installing service {ServiceName}", serviceName);
            InstallService(serviceName, RunCommandLine(executablePath, instanceName), serviceDescription, state);
            installed = true;
        }
        else if (state.Reconfigure)
        {
            if (!installed)
                throw new ControlledFailureException($"The service {serviceName} is not installed, so it cannot be reconfigured. Use --install.");
            Logger.Information("Reconfiguring service {ServiceName}", serviceName);
            ReconfigureService(serviceName, RunCommandLine(executablePath, instanceName), serviceDescription, state);
        }
        if (state.Start)
        {
            if (!installed)
                throw new ControlledFailureException($"The service {serviceName} is not installed, so it cannot be started. Use --install.");
            Logger.Information("Starting service {ServiceName}", serviceName);
            Start(serviceName);
        }
    }

    /// <summary>The command line the service runs: this program's run command for the instance.</summary>
    protected static string RunCommandLine(string executablePath, string instanceName)
        => $"\"{executablePath}\" run --instance \"{instanceName}\"";

    public abstract IReadOnlyList<string> FindServicesOfInstance(string executablePath, string instanceName);
    public abstract bool IsRunning(string serviceName);
    public abstract void Start(string serviceName);
    protected abstract bool IsInstalled(string serviceName);
    protected abstract void StopService(string serviceName);
    protected abstract void UninstallService(string serviceName);
    protected abstract void InstallService(string serviceName, string commandLine, string description, ServiceConfigurationState state);
    protected abstract void ReconfigureService(string serviceName, string commandLine, string description, ServiceConfigurationState state);

    protected CmdResult Run(string executable, string arguments, bool throwOnFailure = true)
    {
        var result = SilentProcessRunner.ExecuteCommand(new CommandLineInvocation(executable, arguments) { IgnoreFailedExitCode = true });
        if (throwOnFailure && result.ExitCode != 0)
            throw new ControlledFailureException($"{executable} {arguments} failed with exit code {result.ExitCode}:{Environment.NewLine}{string.Join(Environment.NewLine, result.Infos.Concat(result.Errors))}");
        return result;
    }
}

/// <summary>The Windows service control manager, through sc.exe (registered on Windows).</summary>
public class WindowsServiceConfigurator : ServiceConfiguratorBase
{
    const int ServiceDoesNotExist = 1060;

    public WindowsServiceConfigurator(ILogger logger) : base(logger)
    {
    }

    static string Sc => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe");

    protected override bool IsInstalled(string serviceName) => Run(Sc, $"query \"{serviceName}\"", false).ExitCode != ServiceDoesNotExist;

    public override bool IsRunning(string serviceName)
        => Run(Sc, $"query \"{serviceName}\"", false).Infos.Any(l => l.Contains("STATE") && l.Contains("RUNNING"));

    public override void Start(string serviceName)
    {
        if (!IsRunning(serviceName))
            Run(Sc, $"start \"{serviceName}\"");
    }

    protected override void StopService(string serviceName)
    {
        if (!IsRunning(serviceName)) return;
        Run(Sc, $"stop \"{serviceName}\"");
        for (var i = 0; i < 60 && !Run(Sc, $"query \"{serviceName}\"", false).Infos.Any(l => l.Contains("STATE") && l.Contains("STOPPED")); i++)
            Thread.Sleep(1000);
    }

    protected override void UninstallService(string serviceName) => Run(Sc, $"delete \"{serviceName}\"");

    protected override void InstallService(string serviceName, string commandLine, string description, ServiceConfigurationState state)
    {
        Run(Sc, $"create \"{serviceName}\" binPath= \"{commandLine.Replace("\"", "\\\"")}\" DisplayName= \"{serviceName}\" start= auto");
        ReconfigureService(serviceName, commandLine, description, state);
    }

    protected override void ReconfigureService(string serviceName, string commandLine, string description, ServiceConfigurationState state)
    {
        Run(Sc, $"config \"{serviceName}\" binPath= \"{commandLine.Replace("\"", "\\\"")}\" start= auto");
        Run(Sc, $"description \"{serviceName}\" \"{description}\"");
        Run(Sc, $"failure \"{serviceName}\" reset= 3600 actions= restart/60000/restart/60000/restart/60000");
        if (!string.IsNullOrWhiteSpace(state.Username))
            Run(Sc, $"config \"{serviceName}\" obj= \"{state.Username}\" password= \"{state.Password}\"");
    }

    public override IReadOnlyList<string> FindServicesOfInstance(string executablePath, string instanceName)
    {
        var names = Run(Sc, "query type= service state= all", false).Infos
            .Where(l => l.StartsWith("SERVICE_NAME:", StringComparison.OrdinalIgnoreCase))
            .Select(l => l["SERVICE_NAME:".Length..].Trim());
        return names.Where(name => Run(Sc, $"qc \"{name}\" 8000", false).Infos
                .Any(l => l.Contains("BINARY_PATH_NAME") && l.Contains(executablePath, StringComparison.OrdinalIgnoreCase) && l.Contains($"--instance \"{instanceName}\"", StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }
}

/// <summary>systemd, through unit files and systemctl (registered on other systems).</summary>
public class LinuxServiceConfigurator : ServiceConfiguratorBase
{
    const string UnitFolder = "/etc/systemd/system";

    public LinuxServiceConfigurator(ILogger logger) : base(logger)
    {
    }

    /// <summary>The unit name: the service name in lower case, with '-' for anything but letters and digits.</summary>
    static string Unit(string serviceName)
    {
        var name = new StringBuilder();
        foreach (var c in serviceName.ToLowerInvariant())
            name.Append(char.IsLetterOrDigit(c) ? c : '-');
        return name.ToString().Trim('-') + ".service";
    }

    static string UnitFile(string serviceName) => Path.Combine(UnitFolder, Unit(serviceName));

    protected override bool IsInstalled(string serviceName) => File.Exists(UnitFile(serviceName));

    public override bool IsRunning(string serviceName) => Run("systemctl", $"is-active --quiet {Unit(serviceName)}", false).ExitCode == 0;

    public override void Start(string serviceName)
    {
        if (!IsRunning(serviceName))
            Run("systemctl", $"start {Unit(serviceName)}");
    }

    protected override void StopService(string serviceName) => Run("systemctl", $"stop {Unit(serviceName)}");

    protected override void UninstallService(string serviceName)
    {
        Run("systemctl", $"disable {Unit(serviceName)}", false);
        File.Delete(UnitFile(serviceName));
        Run("systemctl", "daemon-reload");
    }

    protected override void InstallService(string serviceName, string commandLine, string description, ServiceConfigurationState state)
        => ReconfigureService(serviceName, commandLine, description, state);

    protected override void ReconfigureService(string serviceName, string commandLine, string description, ServiceConfigurationState state)
    {
        var unit = new StringBuilder()
            .AppendLine("[Unit]")
            .AppendLine($"Description={description}")
            .AppendLine("After=network.target")
            .AppendLine()
            .AppendLine("[Service]")
            .AppendLine("Type=simple")
            .AppendLine($"ExecStart={commandLine}")
            .AppendLine("Restart=always")
            .AppendLine("RestartSec=60");
        if (!string.IsNullOrWhiteSpace(state.Username))
            unit.AppendLine($"User={state.Username}");
        unit.AppendLine()
            .AppendLine("[Install]")
            .AppendLine("WantedBy=multi-user.target");

        File.WriteAllText(UnitFile(serviceName), unit.ToString());
        Run("systemctl", "daemon-reload");
        Run("systemctl", $"enable {Unit(serviceName)}");
    }

    public override IReadOnlyList<string> FindServicesOfInstance(string executablePath, string instanceName)
    {
        if (!Directory.Exists(UnitFolder)) return Array.Empty<string>();
        return Directory.EnumerateFiles(UnitFolder, "*.service")
            .Where(file => File.ReadLines(file).Any(l => l.StartsWith("ExecStart=", StringComparison.Ordinal)
                                                         && l.Contains(executablePath, StringComparison.Ordinal)
                                                         && l.Contains($"--instance \"{instanceName}\"", StringComparison.Ordinal)))
            .Select(file => Path.GetFileNameWithoutExtension(file))
            .ToList();
    }
}
