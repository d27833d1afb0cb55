/*
 * Runs the delete-instance, license and path commands through their Start method with NSubstitute
 * fakes and checks which collaborators they call and in what order. The constructor makes every
 * Acquire on the cluster-wide mutex return heldMutex, so a release shows up as a Dispose on that
 * one fake. It also selects an instance named "Main", which each command reads from
 * instanceSelector. The factory methods build a fresh command around the shared fields, so a test
 * can call Instance again before building one.
 */
using CalvaDor.Commands;
using Octopus.Configuration;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Configuration;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Threading;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Internals.Options;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;

namespace Octopus.Tests.Server;

public class CommandTests
{
    readonly IApplicationInstanceSelector instanceSelector = Substitute.For<IApplicationInstanceSelector>();
    readonly INonThrottledClusterWideMutex mutex = Substitute.For<INonThrottledClusterWideMutex>();
    /// <summary>
    /// Returned by every Acquire call, so a Dispose received on it marks the point where a command
    /// let go of the mutex.
    /// </summary>
    readonly IDisposable heldMutex = Substitute.For<IDisposable>();

    public CommandTests()
    {
        // Matches any mutex name and token, so the tests don't depend on the name a command locks
        // under.
        mutex.Acquire(Arg.Any<string>(), Arg.Any<CancellationToken>()).Returns(heldMutex);
        Instance("Main");
    }

    /// <summary>
    /// Points both Current and GetCurrentInstance at the same new configuration, since a command
    /// may read either one; a null name lets a test reach the missing-name failure.
    /// </summary>
    void Instance(string? name)
    {
        var instance = new ApplicationInstanceConfiguration(name, "/etc/calvador/server.config", Substitute.For<IKeyValueStore>(), Substitute.For<IWritableKeyValueStore>());
        instanceSelector.Current.Returns(instance);
        instanceSelector.GetCurrentInstance().Returns(instance);
    }

    /// <summary>
    /// Starts the command with the given arguments, a throwaway runtime fake, an empty OptionSet
    /// and no cancellation.
    /// </summary>
    static Task Run(ICommand command, params string[] args)
        => command.Start(args, Substitute.For<ICommandRuntime>(), new OptionSet(), CancellationToken.None);

    readonly IApplicationInstanceManager instanceManager = Substitute.For<IApplicationInstanceManager>();
    readonly ISqlConnectionStringProvider connectionString = Substitute.For<ISqlConnectionStringProvider>();

    /// <summary>
    /// The connection-string provider and the mutex are wrapped in Lazy around the shared field
    /// fakes, so whatever the command calls on them is still visible to the Received checks.
    /// </summary>
    DeleteInstanceCommand DeleteInstance()
        => new(instanceSelector, instanceManager, Substitute.For<Serilog.ILogger>(), new Lazy<IServerNodeName>(() => Substitute.For<IServerNodeName>()),
            new Lazy<ISqlConnectionStringProvider>(() => connectionString), Substitute.For<ILogFileOnlyLogger>(), new Lazy<INonThrottledClusterWideMutex>(() => mutex));

    [Fact]
    public async Task Delete_instance_job_clears_the_node_from_the_database_under_the_mutex_then_deletes_the_instance()
    {
        await Run(DeleteInstance());

        // InOrder fails unless the calls happened in this exact sequence: the database step runs
        // while the mutex is held, and the instance is deleted only after the mutex is released.
        Received.InOrder(() =>
        {
            mutex.Acquire(Arg.Any<string>(), Arg.Any<CancellationToken>());
            connectionString.GetConnectionString();
            heldMutex.Dispose();
            instanceManager.DeleteInstance("Main");
        });
    }

    [Fact]
    public async Task Delete_instance_can_skip_the_database_and_fails_without_an_instance_name()
    {
        // Skipping the database means the mutex is never taken, yet the instance is still deleted.
        await Run(DeleteInstance(), "--skip-remove-from-database=true");
        instanceManager.Received(1).DeleteInstance("Main");
        await mutex.DidNotReceiveWithAnyArgs().Acquire(default!, default);

        // An instance with no name makes the command fail; Received(1) afterwards shows the delete
        // count is still the single call from the first run.
        Instance(null);
        await Assert.ThrowsAsync<ControlledFailureException>(() => Run(DeleteInstance()));
        instanceManager.Received(1).DeleteInstance(Arg.Any<string>());
    }

    readonly ILicenseRepository licenseRepository = Substitute.For<ILicenseRepository>();
    readonly ILicenseChecker licenseChecker = Substitute.For<ILicenseChecker>();

    LicenseCommand License()
        => new(Substitute.For<Serilog.ILogger>(), instanceSelector, new Lazy<ILicenseRepository>(() => licenseRepository), new Lazy<ILicenseChecker>(() => licenseChecker),
            new Lazy<ITaskCapProvider>(() => Substitute.For<ITaskCapProvider>()), Substitute.For<ILogFileOnlyLogger>(), Array.Empty<ILicenseFeatureParser>(),
            Substitute.For<ISystemScopedUnitOfWorkExecutorProvider>(), new Lazy<INonThrottledClusterWideMutex>(() => mutex));

    [Fact]
    public async Task License_command_reverts_to_the_initialisation_license_only_when_that_stays_compliant()
    {
        // With licensing ready and the empty key reported compliant, "--free" deletes the
        // configured license and releases the mutex exactly once.
        licenseRepository.IsReadyForLicensing().Returns(true);
        licenseChecker.Check(LicenseKey.Empty).Returns(new LicenseCheckResultBuilder(LicenseKey.Empty).Build());

        await Run(License(), "--free");

        licenseRepository.Received(1).DeleteConfiguredLicense();
        heldMutex.Received(1).Dispose();
    }

    [Fact]
    public async Task License_command_refuses_a_non_compliant_initialisation_license_and_keeps_the_configured_one()
    {
        licenseRepository.IsReadyForLicensing().Returns(true);
        // An error that prevents activities makes the empty key non-compliant; its text must reach
        // the thrown failure, and the configured license must stay.
        licenseChecker.Check(LicenseKey.Empty).Returns(new LicenseCheckResultBuilder(LicenseKey.Empty)
            .AddErrorMessageAndPreventActivities(LicenseKey.CoreLicenseFeatureId, "Too many projects").Build());

        var error = await Assert.ThrowsAsync<ControlledFailureException>(() => Run(License(), "--free"));

        Assert.Contains("Too many projects", error.Message);
        licenseRepository.DidNotReceive().DeleteConfiguredLicense();
    }

    /// <summary>
    /// The cases are: licensing not ready; both a base64 key and a file; neither; and a file that
    /// does not exist. Each must fail before the checker is consulted and without deleting
    /// anything.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true, "--licenseBase64=abc", "--licenseFile=/tmp/key.xml")]
    [InlineData(true)]
    [InlineData(true, "--licenseFile=/no/such/license.xml")]
    public async Task License_command_refuses_before_licensing_is_ready_without_exactly_one_key_or_with_a_missing_file(bool ready, params string[] args)
    {
        licenseRepository.IsReadyForLicensing().Returns(ready);

        await Assert.ThrowsAsync<ControlledFailureException>(() => Run(License(), args));

        licenseChecker.DidNotReceiveWithAnyArgs().Check(default);
        licenseRepository.DidNotReceive().DeleteConfiguredLicense();
    }

    [Fact]
    public async Task Path_command_and_server_resolve_paths_under_a_cluster_shared_directory_stored_inside_home_against_home()
    {
        var home = Substitute.For<IWritableHomeConfiguration>();
        home.HomeDirectory.Returns("/srv/calvador");
        var stored = new PathConfiguration { ClusterSharedDirectory = "Shared" };
        var pathStore = Substitute.For<IPathConfigurationStore>();
        pathStore.LoadPathConfiguration().Returns(stored);
        var fileSystem = Substitute.For<IOctopusFileSystem>();
        var command = new PathCommand(new Lazy<IStoreInitializer>(() => Substitute.For<IStoreInitializer>()), new Lazy<IPathConfigurationStore>(() => pathStore), instanceSelector,
            new Lazy<IOctopusFileSystem>(() => fileSystem), new Lazy<IWritableHomeConfiguration>(() => home), Substitute.For<Serilog.ILogger>(), Substitute.For<ILogFileOnlyLogger>(),
            new Lazy<INonThrottledClusterWideMutex>(() => mutex));

        // "Logs" is relative, so it is resolved under the shared directory, which is itself
        // relative to home: home, then "Shared", then "Logs". That directory is created.
        await Run(command, "--taskLogs=Logs");

        fileSystem.Received(1).EnsureDirectoryExists("/srv/calvador/Shared/Logs");
        // The stored setting keeps the relative form. Only the paths object built from the same
        // store and home expands it to the full directory.
        Assert.Equal("Logs", stored.TaskLogDirectory);
        Assert.Equal("/srv/calvador/Shared/Logs", new OctopusPaths(pathStore, home).TaskLogDirectory);
    }
}
