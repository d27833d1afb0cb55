/*
 * Runs the partial migration export controller with a script runner that always reports a failed
 * process, and expects the task to fail.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Migrations;
using CalvaDor.Orchestration.ServerTasks.Migrations.Util;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Http;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.Spaces;
using Octopus.Core.Tasks;
using Octopus.Data.Model;
using Octopus.Shared.Scripts;
using Octopus.Tentacle.Client.Scripts.Models;

namespace Octopus.Tests.Server;

public class MigrationTaskTests
{
    [Fact]
    public async Task A_partial_export_whose_export_script_fails_fails_its_task()
    {
        var scriptRunner = Substitute.For<ILocalScriptRunner>();
        // Every script run, whatever its arguments, completes with exit code 1.
        scriptRunner.Run(Arg.Any<ExecuteScriptCommand>(), Arg.Any<ITaskLog>(), Arg.Any<ScriptOutputActionHandler>(), Arg.Any<CancellationToken>(),
            Arg.Any<LocalScriptRunner.SecurityContext>()).Returns(ScriptResult.FromCompletedProcess(1));
        // A partial export limited to the project Web, built with its constructor's sensitive
        // string argument.
        var arguments = new MigrationPartialExportTaskArguments
            { MigrationPartialExportProperties = new MigrationPartialExportProperties("secret".ToSensitiveString()) { Projects = ["Web"] } };
        // Apart from the script runner, the dependencies are bare substitutes or null, so only the
        // export script's result can steer the outcome.
        var controller = new MigrationPartialExportTaskController(arguments, Substitute.For<IScriptWorkspaceFactory>(), Substitute.For<IMigratorCommandFactory>(),
            scriptRunner, Substitute.For<IPackageExtractor>(), Substitute.For<ITaskContext>(), Substitute.For<IMaintenanceModeHelper>(),
            Substitute.For<ISpaceContextSwitcher>(), Substitute.For<IOctopusHttpClientFactory>(), null!, Substitute.For<ITaskLog>(), Substitute.For<Octopus.Time.IClock>());

        // A non-zero exit code from the export script must surface as ActivityFailedException
        // rather than a quiet return.
        await Assert.ThrowsAsync<ActivityFailedException>(() => controller.Execute(CancellationToken.None));
    }
}
