/*
 * Builds a fixed list of trigger validators from the stores and helpers it receives, then runs
 * them one after another against a trigger command. A validator rejects a command by throwing, and
 * the first exception ends the run, so later validators never see a command an earlier one
 * refused. The order matters: SharedValidator confirms the project exists before the action
 * validators load it, and RunRunbookActionValidator rewrites runbook tags on the command before
 * the validator after it runs.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.ProjectTriggers.Validation
{
    public class TriggerCommandValidationRunner
    {
        readonly TriggerCommandValidator[] validators;

        public TriggerCommandValidationRunner(
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore,
            IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerStore,
            IReadOnlyDocumentStore<Lifecycle, string> lifecycleStore,
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentStore,
            IProcessTemplateStepExpander processTemplateStepExpander,
            ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            // The validators are created here rather than injected, so adding one means adding it
            // to this array and passing its dependencies through this constructor.
            this.validators = new TriggerCommandValidator[]
            {
                new SharedValidator(projectStore),
                new FeedFilterValidator(projectStore, deploymentProcessStore, processTemplateStepExpander),
                new GitFilterValidator(projectStore, deploymentProcessStore, processTemplateStepExpander),
                new CreateReleaseActionValidator(channelDocumentStore, projectTriggerStore),
                new RunRunbookActionValidator(projectStore, runbookStore, canonicalTagNameMapper),
                new DeployLatestReleaseToEnvironmentActionValidator(projectStore, channelDocumentStore, lifecycleStore, deploymentEnvironmentStore)
            };
        }

        public async Task Validate(IProjectTriggerCommand command, CancellationToken ct)
        {
            // Each validator is awaited in turn rather than concurrently, so each one sees any
            // change an earlier validator made to the command.
            foreach (var validator in validators)
            {
                await validator.Validate(command, ct);
            }
        }
    }
}
