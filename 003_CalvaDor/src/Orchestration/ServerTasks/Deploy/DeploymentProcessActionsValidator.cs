/*
 * Checks a deployment process's enabled actions before a deployment is created. It first rejects
 * any deploy-release action that points back at the owning project. It then wraps the process in
 * an info object and hands it to the shared step validator. The overrides provide the
 * deployment-specific applicability test, which is channel-based, and turn failures into
 * DeploymentCreationFailedException.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using CalvaDor.MessageContracts;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

/// <summary>
/// Specialises the shared step validator for deployment processes by using
/// ValidateDeploymentProcessStepsInfo as the info type.
/// </summary>
public class DeploymentProcessActionsValidator
    : StepActionsValidator<DeploymentProcess, DeploymentProcessActionsValidator.ValidateDeploymentProcessStepsInfo>
{
    public void ValidateActions(Project project, DeploymentProcess deploymentProcess,
        DeploymentEnvironmentBase environment, Tenant? tenant, ITenantTagTester tenantTagTester,
        BaseTagTesterFactory tagTesterFactory, ReadOnlyVariableCollection variables, Channel channel,
        ReferenceCollection skipActions)
    {
        // Don't allow the project to deploy itself
        foreach (var deployReleaseAction in
            deploymentProcess.GetAllResolvedEnabledActions().Where(a => a.IsDeployReleaseAction()))
        {
            // The deploy-release action names its target project through a special property. When
            // that value equals the current project's id, the process would deploy itself.
            if (deployReleaseAction
                .Properties[SpecialVariables.Action.DeployRelease.ProjectId]
                .Value == project.Id)
            {
                // Validation stops at the first self-deploying action, because ThrowCreationFailed
                // never returns.
                ThrowCreationFailed(
                    $"Step \"{deployReleaseAction.Name}\" cannot deploy {project.Name}. Projects cannot deploy themselves from their own deployment process.");
            }
        }

        // Generic validation only runs after the self-deploy check has passed for every enabled
        // deploy-release action.
        var info = new ValidateDeploymentProcessStepsInfo(deploymentProcess);
        base.ValidateActions(project, info, environment, tenant, tenantTagTester, tagTesterFactory, variables, channel,
            skipActions);
    }

    protected override bool AppliesToScenario(DeploymentAction action, DeploymentEnvironmentBase environment,
        ITenantTagTester tenantTagTester, BaseTagTesterFactory tagTesterFactory,
        ReadOnlyVariableCollection variables, Channel channel, string[]? skipped = null)
    {
        // The deployment applicability test filters by channel, so a null channel fails here with
        // ArgumentNullException.
        ArgumentNullException.ThrowIfNull(channel);
        // A more modern implementation where we pass in the channel instead of rules
        return action.AppliesToScenarioForDeployments(environment, channel, tenantTagTester, tagTesterFactory,
            variables, skipped);
    }

    [DoesNotReturn]
    protected override void ThrowNoStepsToRun(Project project, ValidateDeploymentProcessStepsInfo info,
        DeploymentEnvironmentBase environment, Tenant? tenant, Channel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);

        // Two message variants are used: the tenant name is added only when a tenant is given.
        throw new DeploymentCreationFailedException(tenant == null
            ? $"There are no steps to run when deploying releases of {project.Name} in the {channel.Name} channel to the {environment.Name} environment.  This can happen if your deployment process is empty, or review the filters applied to the steps in your deployment process."
            : $"There are no steps to run when deploying releases of {project.Name} in the {channel.Name} channel to the {environment.Name} environment for '{tenant.Name}'. This can happen if your deployment process is empty, or review the filters applied to the steps in your deployment process.",
            true);
    }

    [DoesNotReturn]
    protected override void ThrowCreationFailed(string message)
    {
        // Every creation failure raised by this validator uses the same exception type and flag.
        throw new DeploymentCreationFailedException(message, true);
    }

    /// <summary>
    /// Carries the process being validated into the base class's generic validation.
    /// </summary>
    public class ValidateDeploymentProcessStepsInfo : IValidateProcessStepsInfo
    {
        public ValidateDeploymentProcessStepsInfo(DeploymentProcess process)
        {
            Process = process;
        }

        public DeploymentProcess Process { get; }
    }
}
