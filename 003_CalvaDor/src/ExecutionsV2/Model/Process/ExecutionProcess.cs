/*
 * Holds an owner's steps and answers queries over the actions inside them. Most action queries
 * start from AllEnabledActions, which flattens every step's actions in list order and drops
 * disabled ones, then filter on one action flag and copy the result into a list. Step queries
 * split Steps on the pre-acquisition flag and sort each part by StepOrder. Role queries gather
 * target roles from matching enabled actions.
 */
using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.ExecutionsV2.Model.Process;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class ExecutionProcess
{
    public string OwnerId { get; private set; }
    public List<ExecutionStep> Steps { get; private set; }

    public ExecutionProcess(string ownerId, List<ExecutionStep> steps)
    {
        OwnerId = ownerId;
        Steps = steps;
    }

    /// <summary>
    /// Recomputed on every read and excluded from JSON, so it is never serialized and always
    /// reflects the current Steps.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<ExecutionAction> AllActions => Steps.SelectMany(s => s.Actions);

    [JsonIgnore]
    public IEnumerable<ExecutionAction> AllEnabledActions => AllActions.Where(a => !a.IsDisabled);

    /// <summary>
    /// ToList materializes the filter, so callers get a snapshot rather than a query that is re-run
    /// on each enumeration.
    /// </summary>
    public IReadOnlyList<ExecutionAction> GetEnabledPackageActions()
    {
        return AllEnabledActions.Where(s => s.IsPackageAction).ToList();
    }

    public IReadOnlyList<ExecutionAction> GetEnabledActionsWithExternalGitRepositoryDependencies()
    {
        return AllEnabledActions.Where(action => action.GitDependencies.Count > 0).ToList();
    }

    public IReadOnlyList<ExecutionAction> GetEnabledActionsWithProjectGitRepositoryDependency()
    {
        return AllEnabledActions.Where(action => action.IsProjectRepositoryGitResourceAction).ToList();
    }

    public IReadOnlyList<ExecutionAction> GetEnabledActionsFromStepPackages()
    {
        return AllEnabledActions.Where(action => action.IsFromStepPackage).ToList();
    }

    public IReadOnlyList<ExecutionAction> GetEnabledActionsWithProjectGitRepositoryHelmValues()
    {
        return AllEnabledActions.Where(action => action.IsHelmValuesProjectRepositoryAction).ToList();
    }

    /// <summary>
    /// Returns all steps from a deployment plan that are pre-acquisition
    /// </summary>
    public IList<ExecutionStep> GetPreAcquisitionSteps()
    {
        // Together with GetPostAcquisitionSteps this covers every step exactly once, and OrderBy
        // is stable, so steps with equal StepOrder keep their list order.
        return Steps.Where(step => step.IsPreAcquisition).OrderBy(step => step.StepOrder).ToList();
    }

    /// <summary>
    /// Returns all steps from a deployment plan that are post-acquisition (do not include pre-acquisition steps)
    /// </summary>
    public IList<ExecutionStep> GetPostAcquisitionSteps()
    {
        return Steps.Where(step => !step.IsPreAcquisition).OrderBy(step => step.StepOrder).ToList();
    }

    public ExecutionAction? FindAction(string deploymentActionId)
    {
        // Null is rejected before the id is converted; an id that matches nothing, or matches only
        // a disabled action, yields null instead.
        if (deploymentActionId == null)
        {
            throw new ArgumentNullException(nameof(deploymentActionId));
        }

        // Actions are scanned step by step in list order, so if several match, the earliest one
        // wins.
        return AllEnabledActions.FirstOrDefault(action => action.IsMatch(deploymentActionId.ToDeploymentActionIdOrName()));
    }

    /// <summary>
    /// Roles from every enabled action that applies to deployments are merged into one collection;
    /// the runbook variant below differs only in the scenario check.
    /// </summary>
    public ReferenceCollection GetTargetRolesForScenario() => AllEnabledActions.Where(x => x.AppliesToScenarioForDeployments()).SelectMany(x => x.TargetRoles).ToReferenceCollection();
    public ReferenceCollection GetTargetRolesForScenarioForRunbooks() => AllEnabledActions.Where(x => x.AppliesToScenarioForRunbooks()).SelectMany(x => x.TargetRoles).ToReferenceCollection();

    public ReferenceCollection GetTargetRoles(string deploymentActionId)
    {
        // A null id still throws here through FindAction.
        var deploymentAction = FindAction(deploymentActionId);

        if (deploymentAction != null)
        {
            return deploymentAction.TargetRoles;
        }

        // A missing or disabled action gives an empty collection rather than null, so callers can
        // enumerate the result without checking.
        return [];
    }
}
