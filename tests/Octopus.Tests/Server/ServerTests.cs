/*
 * Unit tests for server commands and helpers built directly on substitutes. They cover
 * create-instance ordering and config backup, provision's sub-command splitting and dispatch,
 * git-trigger path filters, fingerprint format detection and variable-name patterns. They also
 * cover the task-cap environment override and the SHA-1 health-check log level. xUnit makes a new
 * class instance for each test, so the substitute fields start fresh every time.
 */
using CalvaDor.Commands;
using CalvaDor.Orchestration.MachineDiscovery;
using CalvaDor.Orchestration.PipelineSelector;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using CalvaDor.Orchestration.ServerTasks.GitTriggers;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;
using CalvaDor.Orchestration.Targets.Tentacles;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Machines;
using Octopus.FeatureToggles;
using Octopus.Shared;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Internals.Options;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;

namespace Octopus.Tests.Server;

public class ServerTests
{
    readonly IOctopusFileSystem fileSystem = Substitute.For<IOctopusFileSystem>();
    readonly IApplicationInstanceManager instanceManager = Substitute.For<IApplicationInstanceManager>();
    readonly IApplicationInstanceStore instanceStore = Substitute.For<IApplicationInstanceStore>();
    readonly IWritableServerNodeNameConfiguration nodeName = Substitute.For<IWritableServerNodeNameConfiguration>();

    Task CreateInstance(params string[] args)
    {
        // Full paths are faked as "/etc/calvador/" plus the given text, so "server.config" becomes
        // "/etc/calvador/server.config" in the expectations.
        fileSystem.GetFullPath(Arg.Any<string>()).Returns(c => "/etc/calvador/" + c.Arg<string>());
        ICommand command = new CreateInstanceCommand(Substitute.For<Serilog.ILogger>(), fileSystem, instanceManager, instanceStore,
            new Lazy<IWritableServerNodeNameConfiguration>(() => nodeName), Substitute.For<ILogFileOnlyLogger>());
        // The command parses the raw arguments itself, and the shared option set passed alongside
        // is empty.
        return command.Start(args, Substitute.For<ICommandRuntime>(), new OptionSet(), CancellationToken.None);
    }

    [Fact]
    public async Task Create_instance_job_creates_the_instance_at_the_full_config_path_then_names_the_node()
    {
        await CreateInstance("--instance=Main", "--config=server.config", "--serverNodeName=Node1");

        // InOrder fails if the node name is set before the instance is created, as well as if
        // either call is missing.
        Received.InOrder(() =>
        {
            instanceManager.CreateInstance("Main", "/etc/calvador/server.config", null);
            nodeName.SetServerNodeName("Node1");
        });
    }

    [Fact]
    public async Task Create_instance_without_a_config_fails_before_touching_the_instances()
    {
        // Without --config the command throws ControlledFailureException before it calls either
        // the instance manager or the instance store.
        await Assert.ThrowsAsync<ControlledFailureException>(() => CreateInstance("--instance=Main"));
        instanceManager.DidNotReceiveWithAnyArgs().CreateInstance(default!, default!, default);
        instanceStore.DidNotReceiveWithAnyArgs().TryLoadInstanceDetails(default, out _);
    }

    [Fact]
    public async Task Recreating_an_instance_over_its_existing_config_file_backs_the_file_up_first()
    {
        // The stored record points at "SERVER.config" in upper case while the argument says
        // "server.config". The expected backup uses the stored path.
        instanceStore.TryLoadInstanceDetails("Main", out Arg.Any<ApplicationInstanceRecord?>())
            .Returns(c => { c[1] = new ApplicationInstanceRecord("Main", "/etc/calvador/SERVER.config"); return true; });
        fileSystem.FileExists("/etc/calvador/SERVER.config").Returns(true);

        await CreateInstance("--instance=Main", "--config=server.config");

        fileSystem.Received().CopyFile("/etc/calvador/SERVER.config", "/etc/calvador/SERVER.config.bak", 3);
        // With no --serverNodeName the node is named after Environment.MachineName.
        nodeName.Received().SetServerNodeName(Environment.MachineName);
    }

    /// <summary>
    /// Wraps each name/command pair in a lazy locator entry whose metadata carries the name, so
    /// provision can find sub-commands only under those names.
    /// </summary>
    static ProvisionCommand Provision(params (string name, ICommand command)[] commands)
        => new(Substitute.For<Serilog.ILogger>(), Substitute.For<ILogFileOnlyLogger>(),
            new CommandLocator(commands.Select(c => new Lazy<ICommand, CommandMetadata>(() => c.command, new CommandMetadata { Name = c.name }))));

    [Fact]
    public async Task Provision_job_runs_its_sub_commands_in_order_with_the_instance_and_skips_unknown_ones()
    {
        var path = Substitute.For<ICommand>();
        var run = Substitute.For<ICommand>();
        var runtime = Substitute.For<ICommandRuntime>();
        var common = new OptionSet();

        // Trace: "--instance A" comes before the first ">". "Path --artifacts X" goes to path with
        // "--instance A" appended. "nothing" has no registered command and is skipped. "run"
        // receives only "--instance A".
        await ((ICommand)Provision(("path", path), ("run", run))).Start(
            new[] { "--instance", "A", ">", "Path", "--artifacts", "X", ">", "nothing", ">", "run" }, runtime, common, CancellationToken.None);

        Received.InOrder(() =>
        {
            // "Path" reaches the command registered as "path", so sub-command names are lowercased
            // before lookup.
            path.Start(Arg.Is<string[]>(a => a.SequenceEqual(new[] { "--artifacts", "X", "--instance", "A" })), runtime, common, Arg.Any<CancellationToken>());
            run.Start(Arg.Is<string[]>(a => a.SequenceEqual(new[] { "--instance", "A" })), runtime, common, Arg.Any<CancellationToken>());
        });
    }

    [Fact]
    public async Task Provision_refuses_a_sub_command_that_waits_for_the_user()
    {
        var service = Substitute.For<ICommand>();
        service.ShouldWaitForUserToExit.Returns(true);

        await Assert.ThrowsAsync<ControlledFailureException>(() => ((ICommand)Provision(("run", service))).Start(
            new[] { ">", "run" }, Substitute.For<ICommandRuntime>(), new OptionSet(), CancellationToken.None));
        // The refusal happens before any sub-command starts, so Start is never received.
        await service.DidNotReceiveWithAnyArgs().Start(default!, default!, default!, default);
    }

    [Fact]
    public void Provision_splits_sub_commands_at_delimiters_ignoring_what_comes_before_the_first()
    {
        // Trace: "a" before the first ">" is dropped, "Path --x 1" becomes ("path", ["--x","1"]),
        // "run" gets no arguments, and the trailing ">" adds nothing.
        var commands = ProvisionCommand.ParseSubCommands(new[] { "a", ">", "Path", "--x", "1", ">", "run", ">" });

        Assert.Equal(new[] { "path", "run" }, commands.Select(c => c.commandName));
        Assert.Equal(new[] { "--x", "1" }, commands[0].commandArgs);
        Assert.Empty(commands[1].commandArgs);
    }

    [Theory]
    [InlineData(new string[0], new string[0], "src/app.cs", true)]
    [InlineData(new[] { "src/**" }, new string[0], "src/app/main.cs", true)]
    [InlineData(new[] { "src/**" }, new string[0], "docs/readme.md", false)]
    [InlineData(new[] { "src/**" }, new[] { "**/*.md" }, "src/notes.md", false)]
    public void Git_trigger_path_passes_an_include_and_no_exclude(string[] include, string[] exclude, string path, bool expected)
        => Assert.Equal(expected, PathMatcher.PassesFilter(include, exclude, path));

    /// <summary>
    /// Only the "sha256:" prefix gives SHA256; other colon-separated text is identified as MD5.
    /// </summary>
    [Theory]
    [InlineData("sha256:abcd", FingerPrintFormat.SHA256)]
    [InlineData("ab:cd:ef", FingerPrintFormat.MD5)]
    public void Fingerprint_is_sha256_only_with_its_prefix(string fingerprint, FingerPrintFormat expected)
        => Assert.Equal(expected, FingerPrintFormatIdentifier.IdentifyFormatOfFingerPrint(fingerprint));

    /// <summary>
    /// Each bracketed index becomes "*", and a name without brackets comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("Octopus.Action[Deploy web].Package[app].Id", "Octopus.Action[*].Package[*].Id")]
    [InlineData("Octopus.Script.Module[Foo]", "Octopus.Script.Module[*]")]
    [InlineData("Plain.Name", "Plain.Name")]
    public void Indexed_variable_names_collapse_to_a_pattern(string name, string pattern)
        => Assert.Equal(pattern, VariablePatternGenerator.GetVariablePattern(name));

    [Fact]
    public void Task_cap_threshold_takes_only_a_positive_environment_override()
    {
        var provider = new HighConcurrencyThresholdsProvider();
        try
        {
            // Trace: "50" is taken as given; "0" is not positive, so the default threshold is
            // returned.
            Environment.SetEnvironmentVariable(HighConcurrencyThresholdsProvider.TaskCapThresholdEnvVar, "50");
            Assert.Equal(50, provider.GetTaskCapThreshold());
            Environment.SetEnvironmentVariable(HighConcurrencyThresholdsProvider.TaskCapThresholdEnvVar, "0");
            Assert.Equal(HighConcurrencyThresholdsProvider.DefaultTaskCapThreshold, provider.GetTaskCapThreshold());
        }
        finally
        {
            // Cleared in finally so the process-wide variable does not carry into other tests.
            Environment.SetEnvironmentVariable(HighConcurrencyThresholdsProvider.TaskCapThresholdEnvVar, null);
        }
    }

    /// <summary>
    /// Trace: with deprecation off the level is "" whatever else is set. With deprecation on and
    /// force-disable off, it follows the stored setting: "warn" if allowed, "error" if not. With
    /// force-disable on it is "error" even when allowed.
    /// </summary>
    [Theory]
    [InlineData(false, false, true, "")]
    [InlineData(true, false, true, "warn")]
    [InlineData(true, false, false, "error")]
    [InlineData(true, true, true, "error")]
    public async Task Sha1_health_check_level_follows_deprecation_then_force_disable_then_the_stored_setting(bool deprecation, bool forceDisable, bool allowed, string level)
    {
        var source = Substitute.For<IOctopusFeatureToggleSource>();
        // Each toggle is stubbed by its key for any default value and token.
        source.IsEnabled("tentacle-sha1-deprecation", Arg.Any<bool>(), Arg.Any<CancellationToken>()).Returns(deprecation);
        source.IsEnabled("force-disable-tentacle-sha1-support", Arg.Any<bool>(), Arg.Any<CancellationToken>()).Returns(forceDisable);
        var store = Substitute.For<IMachinesConfigurationStore>();
        store.GetAreSha1CertificatesAllowed().Returns(allowed);

        var detector = new Sha1SupportDetector(store, new TentacleSha1DeprecationFeatureToggle(source), new ForceDisableTentacleSha1SupportFeatureToggle(source));

        Assert.Equal(level, await detector.GetLogLevel(CancellationToken.None));
    }
}
