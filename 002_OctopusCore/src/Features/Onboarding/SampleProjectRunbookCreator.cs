/*
 * Adds three example runbooks to a project by sending commands through the mediator. For each
 * runbook it sends a create command and takes the returned runbook id and process id. It then
 * builds a process-modify command, appends inline PowerShell script steps to it and sends it. The
 * runbooks are handled one after another, and each is awaited before the next starts, so an
 * exception from one stops the runbooks after it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.Spaces.MessageContracts;
using RunbookEnvironmentScope = Octopus.Core.Model.Projects.RunbookEnvironmentScope;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.Onboarding
{
    public class SampleProjectRunbookCreator
    {
        readonly IMediator mediator;

        public SampleProjectRunbookCreator(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Creates the runbooks in a fixed order: export, restart, then scale-up; this class sends
        /// only create and process-modify commands.
        /// </summary>
        public async Task CreateRunbookAndRunbookRun(SpaceId spaceId, ProjectId projectId, CancellationToken cancellationToken)
        {
            await CreateExportDatabaseRunbook(spaceId, projectId, cancellationToken);

            await CreateRestartWebServerRunbook(spaceId, projectId, cancellationToken);

            await CreateScaleUpKubernetesReplicaSetRunbook(spaceId, projectId, cancellationToken);
        }

        /// <summary>
        /// The create response supplies both the runbook id and the id of its process, and the
        /// modify command needs both to target the right process.
        /// </summary>
        async Task CreateExportDatabaseRunbook(SpaceId spaceId, ProjectId projectId, CancellationToken cancellationToken)
        {
            var exportDatabaseRunbookResponse = await CreateRunbook("Export a database backup", "You can configure recurring operational tasks and run them manually or on a set schedule. Check out the operations triggers section to see how you can automate the tasks to run nightly.", spaceId, projectId, cancellationToken);
            var runbookId = exportDatabaseRunbookResponse.Id;
            var runbook = exportDatabaseRunbookResponse;

            var modifyRunbookProcessCommand = new ModifyRunbookProcessInDatabaseCommand
            {
                Id = runbook.RunbookProcessId,
                SpaceId = spaceId,
                ProjectId = projectId,
                RunbookId = runbookId
            };
            // Steps are appended in call order, so the backup step comes before the export step;
            // each call returns the same command object it was given.
            modifyRunbookProcessCommand = AddScriptStepToRunbookProcess(modifyRunbookProcessCommand, "Create a new database backup");
            modifyRunbookProcessCommand = AddScriptStepToRunbookProcess(modifyRunbookProcessCommand, "Export backup to S3");
            // The command is sent once, after both steps are added, so a single modify command
            // carries the whole process.
            await mediator.Do(modifyRunbookProcessCommand, cancellationToken);
        }

        /// <summary>
        /// Follows the same pattern as the backup runbook but with a single restart step.
        /// </summary>
        async Task CreateRestartWebServerRunbook(SpaceId spaceId, ProjectId projectId, CancellationToken cancellationToken)
        {
            var restartWebServerRunbookResponse = await CreateRunbook("Restart web server", "You can configure emergency recovery processes, like restarting a web service, so a wider group of users can run them without direct system access.", spaceId, projectId, cancellationToken);
            var runbookId = restartWebServerRunbookResponse.Id;
            var runbook = restartWebServerRunbookResponse;

            var modifyRunbookProcessCommand = new ModifyRunbookProcessInDatabaseCommand
            {
                Id = runbook.RunbookProcessId,
                SpaceId = spaceId,
                ProjectId = projectId,
                RunbookId = runbookId
            };
            modifyRunbookProcessCommand = AddScriptStepToRunbookProcess(modifyRunbookProcessCommand, "Initiate a server restart");
            await mediator.Do(modifyRunbookProcessCommand, cancellationToken);
        }

        /// <summary>
        /// Follows the same pattern again with one scaling step; the step name is only a label,
        /// because every step gets the same placeholder script body.
        /// </summary>
        async Task CreateScaleUpKubernetesReplicaSetRunbook(SpaceId spaceId, ProjectId projectId, CancellationToken cancellationToken)
        {
            var scaleUpKubernetesReplicaSetRunbookResponse = await CreateRunbook("Scale up Kubernetes replica set",
                "You can run infrastructure scaling operations with multiple steps on-demand from the same place you deploy to that infrastructure.", spaceId, projectId, cancellationToken);
            var runbookId = scaleUpKubernetesReplicaSetRunbookResponse.Id;
            var runbook = scaleUpKubernetesReplicaSetRunbookResponse;

            var modifyRunbookProcessCommand = new ModifyRunbookProcessInDatabaseCommand
            {
                Id = runbook.RunbookProcessId,
                SpaceId = spaceId,
                ProjectId = projectId,
                RunbookId = runbookId
            };
            modifyRunbookProcessCommand = AddScriptStepToRunbookProcess(modifyRunbookProcessCommand, "Increase replicas to 200");
            await mediator.Do(modifyRunbookProcessCommand, cancellationToken);
        }

        /// <summary>
        /// Creates a runbook that keeps 3 items under its retention policy and is scoped to
        /// environments from the project's lifecycles, then returns the created resource taken from
        /// the mediator response.
        /// </summary>
        async Task<RunbookResource> CreateRunbook(string runbookName, string description, SpaceId spaceId, ProjectId projectId,
            CancellationToken cancellationToken)
        {
            // The descriptions passed in are fixed single sentences, well under the 10240 limit
            // given to TrimAndVerifyLengthLessThan.
            var createRunbookCommand =
                new CreateOrCloneRunbookInDatabaseCommand(spaceId, runbookName, projectId, RunbookRetentionPolicy.Count(3, RunbookRetentionUnit.Items))
                {
                    Description = description.TrimAndVerifyLengthLessThan(10240),
                    EnvironmentScope = RunbookEnvironmentScope.FromProjectLifecycles
                };

            var createRunbookResponse = await mediator.Do(createRunbookCommand, cancellationToken);

            return createRunbookResponse.Resource;
        }

        /// <summary>
        /// Builds one step that holds one action and adds it to the command's Steps list, changing
        /// the same command and returning it so callers can chain calls by reassignment.
        /// </summary>
        static ModifyRunbookProcessInDatabaseCommand AddScriptStepToRunbookProcess(ModifyRunbookProcessInDatabaseCommand modifyRunbookProcessCommand, string stepName)
        {
            const string actionType = "Octopus.Script";

            // The step and its action each get a fresh Guid string id, so steps with the same name
            // never share ids. The step starts after the previous one and leaves the package
            // requirement to the server to decide.
            var runbookStep = new DeploymentStepResource
            {
                Id = Guid.NewGuid().ToString(),
                Name = stepName,
                PackageRequirement = DeploymentStepPackageRequirement.LetOctopusDecide,
                StartTrigger = DeploymentStepStartTrigger.StartAfterPrevious,
                Actions =
                {
                    new()
                    {
                        // The action is an inline PowerShell script set to run on the server, with
                        // an empty worker pool variable and a default container. Its body holds
                        // only PowerShell block comments, so running it executes no commands.
                        Id = Guid.NewGuid().ToString(),
                        Name = stepName,
                        ActionType = actionType,
                        Condition = DeploymentActionCondition.Success,
                        WorkerPoolVariable = "",
                        Container = new(),
                        Properties =
                        {
                            {SpecialVariables.Action.RunOnServer, "true"},
                            {
                                SpecialVariables.Action.Script.ScriptBody,
                                new("""
                                    <#
                                    The specific script to accomplish this task depends on your infrastructure and configuration. You can define scripts inline like this, or specify scripts from within a package.
                                    #> 

                                    <#
                                    There are many in-built steps for various tasks that don't need scripting, and countless community steps. Try adding a step to explore what's available out-of-the-box.
                                    #>
                                    """)
                            },
                            {SpecialVariables.Action.Script.ScriptSource, "Inline"},
                            {SpecialVariables.Action.Script.Syntax, "PowerShell"}
                        }
                    }
                }
            };
            modifyRunbookProcessCommand.Steps.Add(runbookStep);

            return modifyRunbookProcessCommand;
        }
    }
}
