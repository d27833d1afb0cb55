/*
 * Validates the enabled actions of a process before a run is created, throwing through subclass
 * hooks at the first rule that fails. The checks run in a fixed order: the process has any enabled
 * action; some enabled action applies to the environment, tenant and variables; some still applies
 * once skipped actions are excluded; each skip entry names an existing, skippable action; and no
 * applicable action uses a deprecated type. Subclasses supply the scenario test and the
 * exceptions.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public abstract class StepActionsValidator<TProcess, TValidateInfo>
    where TProcess : IProcess
    where TValidateInfo : StepActionsValidator<TProcess, TValidateInfo>.IValidateProcessStepsInfo
    {
        /// <summary>
        /// Action types that block a run when any applicable, non-skipped action uses them.
        /// </summary>
        static readonly string[] DeprecatedActions = new[] {SpecialVariables.Action.Ftp.ActionTypeName, SpecialVariables.Action.Azure.ActionTypeNameForDeprecatedAzureStep};

        /// <summary>
        /// Implementations must throw; DoesNotReturn lets flow analysis below assume execution
        /// stops, for example that stepActionMatchingName is non-null after its null check.
        /// </summary>
        [DoesNotReturn]
        protected abstract void ThrowCreationFailed(string message);

        [DoesNotReturn]
        protected abstract void ThrowNoStepsToRun(Project project, TValidateInfo info, DeploymentEnvironmentBase environment, Tenant tenant, Channel channel);

        protected abstract bool AppliesToScenario(DeploymentAction action, DeploymentEnvironmentBase environment,
            ITenantTagTester tenantTagTester, BaseTagTesterFactory tagTesterFactory,
            ReadOnlyVariableCollection variables, Channel channel, string[] skipped = null);

        protected void ValidateActions(Project project, TValidateInfo info, DeploymentEnvironmentBase environment, Tenant tenant, ITenantTagTester tenantTagTester,
            BaseTagTesterFactory tagTesterFactory, ReadOnlyVariableCollection variables, Channel channel,
            Server.MessageContracts.ReferenceCollection skipActions)
        {
            var process = info.Process;

            if (!process.GetAllResolvedEnabledActions().Any())
            {
                ThrowCreationFailed("The process should have at least one step.");
            }

            // Applicability is tested here without the skip list, so a process whose steps are all
            // filtered out by scenario fails through ThrowNoStepsToRun rather than the later
            // generic message.
            if (!process.GetAllResolvedEnabledActions()
                .Where(x => AppliesToScenario(x, environment, tenantTagTester, tagTesterFactory, variables, channel))
                .Any())
            {
                ThrowNoStepsToRun(project, info, environment, tenant, channel);
            }

            // Same filter, but with the skip list applied. For example, if two enabled actions
            // both apply and the run skips both, the check above passes but this list is empty, so
            // the run fails with "At least one step must be enabled."
            var actionsWhichApplyToChannelEnvTenant = process.GetAllResolvedEnabledActions()
                .Where(x => AppliesToScenario(x, environment, tenantTagTester, tagTesterFactory, variables, channel, skipActions?.ToArray()))
                .ToList();

            if (!actionsWhichApplyToChannelEnvTenant.Any())
            {
                ThrowCreationFailed("At least one step must be enabled.");
            }

            if (skipActions?.Any() ?? false)
            {
                // Each skip entry is checked in turn, and the first unknown or unskippable one
                // throws, so later entries are never checked.
                foreach (var skipName in skipActions)
                {
                    var stepActionMatchingName = process.FindAction(skipName);
                    if (stepActionMatchingName == null)
                    {
                        ThrowCreationFailed("Could not find an action matching " + skipName + ".  Specify the name or id of the action to skip.");
                    }

                    if (!stepActionMatchingName.CanBeSkipped())
                    {
                        ThrowCreationFailed(string.Concat("The action '", stepActionMatchingName.Name, "' cannot be skipped."));
                    }
                }
            }

            // Only actions that survive the skip filter are checked, so skipping a step with a
            // deprecated type lets the run through; Intersect also reports each deprecated type
            // only once.
            var deprecatedActionsUsed = actionsWhichApplyToChannelEnvTenant.Select(a => a.ActionType).Intersect(DeprecatedActions).ToList();
            if (deprecatedActionsUsed.Any())
            {
                ThrowCreationFailed($"This process uses one or more deprecated actions ({string.Join(",", deprecatedActionsUsed)}), so it cannot be deployed. Please remove the steps containing the deprecated actions and try again.");
            }
        }

        public interface IValidateProcessStepsInfo
        {
            TProcess Process { get; }
        }
    }
}
