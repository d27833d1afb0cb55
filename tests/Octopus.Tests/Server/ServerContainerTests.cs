/*
 * Builds the server's Autofac container the same way the start does for a run, then resolves every
 * listed command in its own lifetime scope. Each failure's first message line is collected, so one
 * assertion reports every command that cannot be built.
 */
using Autofac;
using CalvaDor.Infrastructure.OpenTelemetry;
using Octopus.Core.Modules;
using Octopus.Shared.Configuration;
using Octopus.Shared.Startup;

namespace Octopus.Tests.Server;

[Collection("Console")]
public class ServerContainerTests
{
    [Fact]
    public void The_container_the_start_builds_resolves_every_command_it_registers()
    {
        // As the server's start builds it (Program.BuildContainer), for the run command.
        var home = Directory.CreateTempSubdirectory("calvador-instance-").FullName;
        var config = Path.Combine(home, "Server.config");
        // The config names its own temp directory as Octopus.Home, so each run gets a fresh, empty
        // instance home.
        File.WriteAllText(config, $"<octopus-settings><set key=\"Octopus.Home\">{home}</set></octopus-settings>");
        var builder = new ContainerBuilder();
        CalvaDor.Program.RegisterApplicationServices(builder, new StartUpConfigFileInstanceRequest(config), new CachedOpenTelemetryForceSampleToggle(), null, ApplicationName.Server, true);
        builder.RegisterProvenance(typeof(CalvaDor.Program));
        using var root = builder.Build().BeginRootLifetimeScope();

        var commands = root.Resolve<ICommandLocator>().List();
        var failures = new List<string>();
        foreach (var command in commands)
        {
            // A fresh child scope per command keeps one command's scoped instances from leaking
            // into the next resolution.
            using var scope = root.BeginLifetimeScope();
            try
            {
                // Reading Value builds the command, so a missing dependency throws here rather
                // than during List.
                _ = scope.Resolve<ICommandLocator>().Find(command.Name)!.Value;
            }
            catch (Exception e)
            {
                // GetBaseException drops the container's wrapping exceptions, and only the first
                // line is kept: a message "X\nY" is reported as "name: X".
                failures.Add($"{command.Name}: {e.GetBaseException().Message.Split('\n')[0]}");
            }
        }

        Assert.Contains(commands, c => c.Name == "run");
        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }
}
