/*
 * Specialises the generic step validator for runbook runs. The public ValidateActions bundles the
 * runbook and its process into a ValidateRunbookProcessStepsInfo and runs the base checks with no
 * channel. Applicability is decided by the runbook-specific AppliesToScenarioForRunbooks rule, and
 * every validation failure surfaces as a RunbookRunCreationFailedException.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using CalvaDor.MessageContracts;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class RunbookStepActionsValidator : StepActionsValidator<RunbookProcess, RunbookStepActionsValidator.ValidateRunbookProcessStepsInfo>
    {
        public void ValidateActions(Project project, Runbook runbook, RunbookProcess process, DeploymentEnvironmentBase environment,
            Tenant tenant, ITenantTagTester tenantTagTester, BaseTagTesterFactory tagTesterFactory, MessageContracts.ReferenceCollection skipActions, 
            ReadOnlyVariableCollection variables)
        {
            var info = new ValidateRunbookProcessStepsInfo(runbook, process);
            // The channel is passed as null, which is harmless because the AppliesToScenario
            // override below ignores its channel argument.
            ValidateActions(project, info, environment, tenant, tenantTagTester, tagTesterFactory, variables, null, skipActions);
        }

        protected override bool AppliesToScenario(DeploymentAction action, DeploymentEnvironmentBase environment, ITenantTagTester tenantTagTester,
            BaseTagTesterFactory tagTesterFactory, ReadOnlyVariableCollection variables, Channel channel, string[] skipped = null)
        {
            // The channel parameter is not forwarded; only the environment, tenant tags, tag
            // tester factory, variables and skip list decide whether the action applies.
            return action.AppliesToScenarioForRunbooks(environment, tenantTagTester, tagTesterFactory, variables, skipped);
        }

        [DoesNotReturn]
        protected override void ThrowNoStepsToRun(Project project, ValidateRunbookProcessStepsInfo info, DeploymentEnvironmentBase environment, Tenant tenant, Channel channel)
        {
            // The message names the tenant only when one is present, so a null tenant is never
            // dereferenced here.
            throw new RunbookRunCreationFailedException(tenant == null
                    ? $"There are no steps to run when running the runbook {info.Runbook.Name} in the {project.Name} project on the {environment.Name} environment.  This can happen if your runbook is empty, or review the filters applied to the steps in your runbook."
                    : $"There are no steps to run when running the runbook {info.Runbook.Name} in the {project.Name} project on the {environment.Name} environment for '{tenant.Name}'. This can happen if your runbook is empty, or review the filters applied to the steps in your runbook.",
                true
            );
        }

        [DoesNotReturn]
        protected override void ThrowCreationFailed(string message)
        {
            throw new RunbookRunCreationFailedException(message, true);
        }

        /// <summary>
        /// Carries the runbook alongside the process so that ThrowNoStepsToRun can put the runbook
        /// name in its message.
        /// </summary>
        public class ValidateRunbookProcessStepsInfo : IValidateProcessStepsInfo
        {
            public ValidateRunbookProcessStepsInfo(Runbook runbook, RunbookProcess process)
            {
                Process = process;
                Runbook = runbook;
            }

            public Runbook Runbook { get; }
            public RunbookProcess Process { get; }
        }
    }
}
