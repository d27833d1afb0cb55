/*
 * Resolves variable expressions in the package IDs and feed references of deployment actions, so
 * that a feed trigger knows which concrete packages to check. When no reference contains a "#{"
 * marker, every reference is returned as it stands, and no variables are loaded. Otherwise the
 * project's variables for the channel are loaded once, the trigger's ID and name are added, and
 * each reference is evaluated against a dictionary scoped to its action, project and channel. A
 * reference is dropped when its action is not among the enabled actions, or when its values still
 * contain markers after evaluation; in the second case a warning is logged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Variables;
using Octopus.Core.Model;
using Octopus.Core.Model.Channels;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers;

internal class PackageReferenceEvaluator : IPackageReferenceEvaluator
{
    readonly TagTesterFactory tagTesterFactory;
    readonly IVariableLoader variableLoader;
    readonly ITaskLogStackFactory taskLogStackFactory;

    public PackageReferenceEvaluator(IVariableLoader variableLoader, TagTesterFactory tagTesterFactory, ITaskLogStackFactory taskLogStackFactory)
    {
        this.tagTesterFactory = tagTesterFactory;
        this.variableLoader = variableLoader;
        this.taskLogStackFactory = taskLogStackFactory;
    }

    /// <summary>
    /// Adds the trigger's ID and name as two non-sensitive variables, each scoped on the User field
    /// with the value "True". Being public and static, it can be called without an evaluator
    /// instance.
    /// </summary>
    public static void ContributeVariables(VariableCollection variables, ProjectTrigger trigger)
    {
        var values = new Dictionary<string, string>
        {
            { SpecialVariables.Deployment.Trigger.Id, trigger.Id },
            { SpecialVariables.Deployment.Trigger.Name, trigger.Name }
        };

        variables.AddRange(values.Select(v =>
            new VariableDeclaration(v.Key, v.Value, isSensitive: false,
                scope: new ScopeSpecification(ScopeField.User, new ScopeValue(bool.TrueString))))
        );
    }

    public async Task<IEnumerable<ActionEvaluatedPackageReference>> EvaluatePackageReferenceVariables(
        IReadOnlyCollection<ActionPackageReference> unevaluatedPackageReferences,
        ProjectTrigger trigger,
        Project project,
        Channel channel,
        DeploymentProcess deploymentProcess,
        ILog log,
        CancellationToken cancellationToken)
    {
        // This check covers the whole collection. For example, if even one reference has PackageId
        // "#{AppPackage}", all references go through variable evaluation, and none take this
        // shortcut.
        if (unevaluatedPackageReferences.None(r =>
                r.PackageId.ContainsUnevaluatedVariables() || r.FeedIdOrName.Value.ContainsUnevaluatedVariables()))
            return
                unevaluatedPackageReferences.Select(r =>
                    new ActionEvaluatedPackageReference(r.DeploymentActionPackage,
                        new EvaluatedPackageReference(r.PackageId.ToPackageId(), r.FeedIdOrName))
                );

        var projectReference = ProjectReference.FromProjectPath(project, project.ToProjectPath());
        // Loaded once here and shared by every reference below, rather than loaded per action.
        var variables = await variableLoader.Load(projectReference, channel, deploymentProcess, null, null, cancellationToken);
        ContributeVariables(variables, trigger);

        return unevaluatedPackageReferences
            .Select(packageRef =>
            {
                // If no enabled, resolved action matches, the reference is dropped silently, with
                // no warning logged.
                var actionName = deploymentProcess.GetAllResolvedEnabledActions().FirstOrDefault(a => a.IsMatch(packageRef.DeploymentActionPackage.DeploymentActionId))?.Name;
                if (actionName == null) return null;
                var variableDictionary =
                    BuildVariableDictionary(packageRef.DeploymentActionPackage.DeploymentActionId, project, channel, variables);
                return TryEvaluatePackageReferenceVariables(packageRef, variableDictionary, actionName, log);
            })
            .WhereNotNull();
    }

    /// <summary>
    /// The dictionary is built per action because the ActionName scope differs between actions. The
    /// project ID is also used as the tenant tag, and both tenant-specific and tenant-agnostic
    /// values are switched on.
    /// </summary>
    VariableDictionary BuildVariableDictionary(DeploymentActionIdOrName deploymentActionId, Project project,
        Channel channel, VariableCollection variablesForChannel)
    {
        var scopes = new ScopeSpecificationBuilder()
            .Set(ScopeField.ActionName, deploymentActionId.Value)
            .Set(ScopeField.ProjectId, project.Id)
            .Set(ScopeField.ChannelId, channel.Id)
            .Set(ScopeField.TenantTag, project.Id)
            .Set(ScopeField.TenantSpecificVariableValue, new ScopeValue(bool.TrueString))
            .Set(ScopeField.TenantAgnosticVariableValue, new ScopeValue(bool.TrueString))
            .SetUser();

        return variablesForChannel.ToDictionary(new ScopeScenario(scopes), tagTesterFactory);
    }

    ActionEvaluatedPackageReference? TryEvaluatePackageReferenceVariables(
        ActionPackageReference packageReference, VariableDictionary scopeVariables, string actionName, ILog log)
    {
        // An expression that cannot be resolved leaves a "#{" marker in the result, and the checks
        // below look for that marker.
        var feedIdOrName = scopeVariables.Evaluate(packageReference.FeedIdOrName.Value);
        var packageId = scopeVariables.Evaluate(packageReference.PackageId);

        var feedCompletelyEvaluated = !feedIdOrName.ContainsUnevaluatedVariables();
        var packageCompletelyEvaluated = !packageId.ContainsUnevaluatedVariables();

        // Both checks run before the early return, so a reference whose feed and package ID are
        // both broken produces two warnings.
        if (!feedCompletelyEvaluated)
        {
            log.Warn($"The feed '{packageReference.FeedIdOrName.Value}' referenced by the action '{actionName}' in this project could not be resolved. Please review your feed variable.");
        }

        if (!packageCompletelyEvaluated)
        {
            log.Warn($"The package ID '{packageReference.PackageId}' referenced by the action '{actionName}' in this project could not be resolved. Please review your package ID variable.");
        }

        if (!feedCompletelyEvaluated || !packageCompletelyEvaluated)
        {
            return null;
        }

        // Only a reference whose feed and package ID are both fully resolved is turned into typed
        // IDs.
        var evaluatedPackageReference =
            new EvaluatedPackageReference(packageId.ToPackageId(), feedIdOrName.ToFeedIdOrName());
        return new ActionEvaluatedPackageReference(packageReference.DeploymentActionPackage, evaluatedPackageReference);
    }
}
