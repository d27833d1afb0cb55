/*
 * Moves a project's deployment process into version control by re-keying every reference to a
 * deployment action from its database Id to its slug. The base class loads the process. Execute
 * then walks each action and rewrites three kinds of reference in memory: action-scoped variables,
 * channel version-rule packages, and the deployment-settings donor package. All channels, the
 * variable set and the settings are saved only after every action has been processed. Finally,
 * deploy-new-release triggers are pointed at the repository's default branch, and the process
 * itself is returned unchanged.
 */
using System;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using System.Threading.Tasks;
using System.Threading;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Serialization.Ocl.Documents;
using System.Linq;
using Serilog;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using Autofac.Features.Indexed;
using System.Collections.Generic;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Git.Schema.Steps;
using Octopus.Core.Model.Variables;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Variables;

namespace Octopus.Core.Git.Schema.Migrations;

public class Migration0001ImportDeploymentProcess : ImportSingleStep<DeploymentProcess, DeploymentProcessIdentifier>
{
    /// <summary>
    /// Like the variable and settings stores, this is taken from the "Database" key of the indexed
    /// stores and wrapped to run as the system. The channel store is injected directly and gets
    /// system-runner options on each call instead.
    /// </summary>
    private readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
    private readonly IDocumentStore<Channel, string> channelDocumentStore;
    private readonly IDocumentStore<ProjectVariables, VariableSetIdentifier> variableDocumentStore;
    private readonly IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;
    private readonly IDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore;

    public Migration0001ImportDeploymentProcess(IIndex<string, IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier>> documentStore, 
        IDocumentStore<Channel, string> channelDocumentStore,
        IIndex<string, IDocumentStore<ProjectVariables, VariableSetIdentifier>> variableDocumentStore,
        IDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore, 
        IIndex<string, IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier>> deploymentSettingsDocumentStore, 
        IGitOclDocumentService documentService, ILogger logger) : 
        base(documentStore, documentService, logger)
    {
        // Reads and writes here must hit the database copy, not the Git-backed one, because the
        // database holds the Ids being replaced.
        deploymentProcessDocumentStore = documentStore["Database"].AsSystemRunner();
        this.channelDocumentStore = channelDocumentStore;
        this.variableDocumentStore = variableDocumentStore["Database"].AsSystemRunner();
        this.projectTriggerDocumentStore = projectTriggerDocumentStore.AsSystemRunner();
        this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore["Database"].AsSystemRunner();
    }

    /// <summary>
    /// Unlike the base class, this returns null instead of throwing when the project has no
    /// unfrozen deployment process, because it uses FirstOrDefault. It matches on OwnerId rather
    /// than ProjectId.
    /// </summary>
    protected override async Task<DeploymentProcess> LoadFromDatabase(ProjectId projectId, CancellationToken cancellationToken)
    {
        return await deploymentProcessDocumentStore.AsSystemRunner().Query().Where(d => d.OwnerId == projectId.Value && !d.IsFrozen).FirstOrDefaultAsync(cancellationToken);
    }

    protected override async Task<DeploymentProcess> Execute(MigrationContext context, DeploymentProcess deploymentProcess, CancellationToken cancellationToken)
    {
        // Materialised to an array so that the same channel instances edited by ReMapChannels are
        // the ones saved in the loop below.
        var channels = (await channelDocumentStore.GetForProjectAsync(context.ProjectId, QueryOptions.AsSystemRunner(), cancellationToken)).ToArray();
        var deploymentSettings = await deploymentSettingsDocumentStore.Get(DeploymentSettingsDatabaseId.DeriveFromProjectId(context.ProjectId), QueryOptions.AsSystemRunner(), cancellationToken);
        var projectVariableSet = await variableDocumentStore.GetAsync(VariableSetDatabaseId.DeriveFromProjectId(context.ProjectId), cancellationToken);
        
        // Slugs are looked up by action name in this list. Because it holds the same actions, each
        // action resolves to the first action sharing its name, so duplicate names share one slug.
        var actionsWithSlugs = deploymentProcess.AllActions.ToList();
        
       
        foreach (var originalAction in deploymentProcess.AllActions)
        {
            var replacementActionId = actionsWithSlugs.First(c => c.Name.Equals(originalAction.Name)).Slug;
            /*
             * Update Variables
             *
             * Variables can also be scoped by Action ID.
             * Find any variables that are scoped to a particular action and
             * update the value to be the new action ID.
             */

            ReMapVariables(projectVariableSet, ScopeField.ActionId, originalAction.Id, replacementActionId);
            
            // Runs once per action over every rule of every channel. An entry is rewritten only
            // when its action Id matches this action's Id.
            ReMapChannels(channels, originalAction, replacementActionId);
            
            ReMapDeploymentSettings(deploymentSettings, originalAction, replacementActionId);
            
        }
        
        // Saving happens after the loop so that each channel is written once, with all of its
        // actions already remapped.
        foreach (var channel in channels)
        {
            await channelDocumentStore.Update(channel, CommandOptions.AsSystemRunner(), cancellationToken);
        }

        await variableDocumentStore.Update(projectVariableSet, cancellationToken: cancellationToken);
        await deploymentSettingsDocumentStore.Update(deploymentSettings, CommandOptions.AsSystemRunner().WithoutAuditing(), cancellationToken);
        // Triggers are remapped last and read from their own store. They do not depend on the
        // action slugs.
        await ReMapTriggers(context.ProjectId, context.PersistenceSettings, cancellationToken);

        return deploymentProcess;
    }

    /// <summary>
    /// Rebuilds each rule's package list. Entries for other actions are kept as they are. Entries
    /// for this action get the slug and the package's name in place of its reference Id.
    /// </summary>
    private void ReMapChannels(IEnumerable<Channel> channels, DeploymentAction originalAction, string replacementActionId)
    {
        var channelVersionRules = channels.SelectMany(channel => channel.Rules);
            
        foreach (var channelVersionRule in channelVersionRules)
        {
            channelVersionRule.DeploymentActionPackages = channelVersionRule.DeploymentActionPackages.Select(dap =>
            {
                if (dap.DeploymentActionId != originalAction.Id.ToDeploymentActionIdOrName()) return dap;

                // The name is null when the entry has no package reference or the Id is not among
                // the action's packages. Both cases end up with a null package reference.
                var packageName = dap.PackageReferenceId == null ? null : originalAction.Packages.FirstOrDefault(p => p.Id == dap.PackageReferenceId.Value)?.Name;
                var newPackageName = string.IsNullOrEmpty(packageName) ? null : packageName.ToPackageReferenceIdOrName();

                return new DeploymentActionPackage(replacementActionId.ToDeploymentActionIdOrName(),
                        newPackageName);


            }).ToList();
        }
    }
    
    /// <summary>
    /// Swaps prevValue for replacementValue in the given scope of every variable that has it. For
    /// example, an ActionId scope of [Actions-1, Actions-2] with prevValue Actions-1 and
    /// replacement deploy-web becomes [Actions-2, deploy-web], since the new value is appended.
    /// </summary>
    private void ReMapVariables(VariableSet projectVariableSet, ScopeField scopeField, string prevValue, string
        replacementValue)
    {
        foreach (var variableDeclaration in projectVariableSet.Variables)
        {
            if (!variableDeclaration.Scope.TryGetValue(scopeField, out var scopeValue)
                || !scopeValue.Contains(prevValue)) continue;

            var newScopeIds = scopeValue.ToList();
            // Remove drops only the first occurrence of the old value.
            newScopeIds.Remove(prevValue);
            newScopeIds.Add(replacementValue);
            var newVariableDeclaration = variableDeclaration
                .Builder()
                .SetScopeValue(scopeField, new ScopeValue(newScopeIds))
                .Build();
            // Variable declarations are rebuilt through a builder rather than edited. The old one
            // is therefore removed and the rebuilt one added in its place.
            projectVariableSet.RemoveVariable(variableDeclaration);
            projectVariableSet.AddVariable(newVariableDeclaration);
        }
    }

    private void ReMapDeploymentSettings(DeploymentSettings deploymentSettings, DeploymentAction originalAction, string newActionId)
    {
        // Nothing changes unless a donor package exists and belongs to this action.
        if (deploymentSettings.VersioningStrategy.DonorPackage == null ||
            deploymentSettings.VersioningStrategy.DonorPackage.DeploymentActionId !=
            originalAction.Id.ToDeploymentActionIdOrName())
        {
            return;
        }
        
        var donorPackage = deploymentSettings.VersioningStrategy.DonorPackage;
        var replacementPackageReferenceId = donorPackage.PackageReferenceId;
        
        if (donorPackage.PackageReferenceId != null)
        {
            // First throws if the donor's package reference Id is not among the action's packages.
            // The channel remap instead falls back to null in that case.
            var packageName = originalAction.Packages.First(p => p.Id == donorPackage.PackageReferenceId.Value).Name;
            // A blank package name leaves the donor with no package reference at all.
            replacementPackageReferenceId = String.IsNullOrWhiteSpace(packageName) ? null : packageName.ToPackageReferenceIdOrName();
        }
        
        deploymentSettings.VersioningStrategy.DonorPackage = new DeploymentActionPackage(
            newActionId.ToDeploymentActionIdOrName(),
            replacementPackageReferenceId
        );
    }

    private async Task ReMapTriggers(ProjectId projectId, GitPersistenceSettings gitPersistenceSettings, 
        CancellationToken cancellationToken)
    {
        // Every trigger of the project is saved again, including those whose action is not a
        // deploy-new-release action.
        var triggers = await projectTriggerDocumentStore.Query().Where(p => p.ProjectId == projectId)
            .ToListAsync(cancellationToken);
        
        foreach (var trigger in triggers)
        {
            if (trigger.Action is DeployNewReleaseAction deployNewReleaseAction)
            {
                // After migration, releases come from Git, so the trigger deploys from the
                // project's default branch.
                deployNewReleaseAction.VersionControlReference = new GitReference { GitRef = gitPersistenceSettings.DefaultBranch.Value };
            }
            await projectTriggerDocumentStore.Update(trigger, cancellationToken);
        }
    }
}
