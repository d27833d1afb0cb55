/*
 * Builds the variable collection stored with a release or runbook snapshot by merging variables
 * from several sources into one VariableCollection. The release and runbook entry points call the
 * shared collector and then add channel or runbook variables on top. The shared collector runs its
 * steps in a fixed order: entity contributions, per-action step variables, initiator details,
 * user-defined variables from project, library and template sets, and finally deprecated-alias
 * references. Per-action variables are first built in a fresh collection for each action. They are
 * then copied into the result several times: scoped to the action id, indexed by action or step
 * name, and, for process template usages, indexed by the template step name. The other helpers
 * cover retention policy settings, tag set summaries and a dictionary sliced to one action's
 * template context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autofac;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Projects;
using Octopus.Core.Features.Steps;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Variables;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Channels;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;

namespace Octopus.Core.Features.Projects.Releases;

/// <summary>
/// A group of methods to consolidate the variables collection within releases and runbook snapshots.
/// </summary>
public static class VariableCollectionUtilities
{
    /// <summary>
    /// Collects the shared release and snapshot variables, then lets the channel add its own.
    /// Channel variables are added last, after deprecated aliases have been corrected, so the alias
    /// pass never sees them.
    /// </summary>
    public static VariableCollection CollectVariablesForReleaseCreation(
        Channel channel,
        Project? project,
        IProcess process,
        ProjectGroup? projectGroup,
        Space? space,
        VariableCollection? projectVariables,
        User? initiator,
        VariableCollection? libraryVariables,
        VariableCollection? processTemplateVariables,
        VariableCollection? projectTemplateVariables,
        VariableCollection? projectTemplateParameterValues,
        SpecialVariableCollector specialVariableCollector,
        TagTesterFactory tagTesterFactory)
    {
        // The release path has no snapshot yet, so step variables are gathered without selected
        // package versions or Git references.
        var result = CollectVariablesCommonToReleaseAndRunbookSnapshotCreation(
            project, process, projectGroup, space,
            projectVariables, initiator, libraryVariables,
            processTemplateVariables, projectTemplateVariables, projectTemplateParameterValues,
            specialVariableCollector, tagTesterFactory);

        // Added after the common set, so channel variables sit alongside any earlier entries of
        // the same name rather than being filtered by the common steps.
        channel.ContributeVariables(result);

        return result;
    }

    /// <summary>
    /// Runbook counterpart of CollectVariablesForReleaseCreation: same common collection, then the
    /// runbook contributes its variables instead of a channel.
    /// </summary>
    public static VariableCollection CollectVariablesForRunbookSnapshotCreation(
        Project project,
        Runbook runbook,
        IProcess process,
        ProjectGroup? projectGroup,
        Space? space,
        VariableCollection? projectVariables,
        User? initiator,
        VariableCollection? libraryVariables,
        VariableCollection? processTemplateVariables,
        VariableCollection? projectTemplateVariables,
        VariableCollection? projectTemplateParameterValues,
        SpecialVariableCollector specialVariableCollector,
        TagTesterFactory tagTesterFactory)
    {
        var result = CollectVariablesCommonToReleaseAndRunbookSnapshotCreation(
            project, process, projectGroup, space,
            projectVariables, initiator, libraryVariables,
            processTemplateVariables, projectTemplateVariables, projectTemplateParameterValues,
            specialVariableCollector, tagTesterFactory);

        // Runbook variables are appended last, outside the deprecated-alias correction that the
        // common collector performs.
        runbook.ContributeVariables(result);

        return result;
    }

    /// <summary>
    /// Fixes the order of collection. Entity variables come first, then step and action variables,
    /// then initiator and user variables. CorrectDeprecatedVariables runs last so that it can see
    /// every variable added by the earlier steps when it adds alias references.
    /// </summary>
    public static VariableCollection CollectVariablesCommonToReleaseAndRunbookSnapshotCreation(
        Project? project,
        IProcess process,
        ProjectGroup? projectGroup,
        Space? space,
        VariableCollection? projectVariables,
        User? initiator,
        VariableCollection? libraryVariables,
        VariableCollection? processTemplateVariables,
        VariableCollection? projectTemplateVariables,
        VariableCollection? projectTemplateParameterValues,
        SpecialVariableCollector specialVariableCollector,
        TagTesterFactory tagTesterFactory)
    {
        // A new collection is created on each call, so callers own the result and can append to it
        // freely.
        var result = new VariableCollection();
        // Contributors run in argument order (project, project group, space), and any null entries
        // are skipped.
        CollectEntityContributionVariables(result, project, projectGroup, space);
        // The snapshot argument is null here, so no package, Git or project-repository values are
        // added at this stage; only numbers, names, step and action properties and container
        // settings are added.
        CollectStepVariables(project, null, process, result, projectVariables, libraryVariables);
        CollectInitiatorVariables(initiator, result);
        // The environment argument is null, so no environment scope is added to the slice and no
        // scopes are rewritten for an ephemeral environment.
        CollectUserVariables(project, null, projectVariables, libraryVariables, processTemplateVariables, projectTemplateVariables, projectTemplateParameterValues, result, process, tagTesterFactory);
        CorrectDeprecatedVariables(result, specialVariableCollector);
        return result;
    }

    /// <summary>
    /// Lets each non-null contributor write its own variables into result, in array order; a null
    /// entry is simply skipped.
    /// </summary>
    public static void CollectEntityContributionVariables(VariableCollection result, params IContributeVariables?[] contributors)
    {
        foreach (var contributor in contributors)
        {
            contributor?.ContributeVariables(result);
        }
    }

    /// <summary>
    /// Adds action and step level variables to resultManifest
    /// </summary>
    public static void CollectStepVariables(Project? project,
        ISnapshot? snapshot,
        IProcess process,
        VariableCollection resultManifest,
        VariableCollection? projectVariables = null,
        VariableCollection? libraryVariables = null,
        VariableCollection? tenantVariables = null)
    {
        // Steps and actions come from the resolved process, and step and action numbers come from
        // the process too, so the numbering matches that resolved view.
        foreach (var deploymentStep in process.GetResolvedSteps())
        {
            var stepNumber = process.GetResolvedStepNumber(deploymentStep.Id);
            foreach (var action in deploymentStep.Actions)
            {
                // A fresh collection per action keeps each action's variables separate. They are
                // only copied into resultManifest, under scoped or indexed names, at the end of
                // the loop body.
                var actionVariables = new VariableCollection();
                // Include it default variables
                var actionNumber = process.GetResolvedActionNumber(action);
                actionVariables.ContributeActionAndStepNumbersAndName(actionNumber, stepNumber, deploymentStep.Name);

                // Package variables exist only when a snapshot has picked versions; with a null
                // snapshot, an empty list skips this block.
                var selectedPackages = snapshot?.GetSelectedPackageVersions(action) ?? new List<PackageStepVersion>();
                foreach (var packageStepVersion in selectedPackages)
                {
                    // The package reference name from the selection is looked up among the
                    // action's own package references to get its package id, feed and properties.
                    var actionPackage = action.Packages.GetByName(packageStepVersion.PackageReferenceName);
                    ContributeActionPackageVariables(packageStepVersion.PackageReferenceName, packageStepVersion.Version, actionPackage.PackageId, actionPackage.FeedIdOrName, actionPackage.Properties, action.Name, actionVariables);
                }

                // Null entries in the selected Git references are dropped, and a null snapshot or
                // a null list yields an empty sequence.
                var selectedGitReferences = snapshot?.GetSelectedGitResourceReferences(action)?.WhereNotNull() ?? [];
                foreach (var selectedGitResource in selectedGitReferences)
                {
                    actionVariables.ContributeActionGitDependencyVariables(selectedGitResource, action);
                }

                // Adds repository URL and commit variables only for project-repository value
                // sources on a Git-backed project; otherwise it returns without adding anything.
                actionVariables.ContributeProjectRepositoryHelmVariables(action, project, snapshot);

                // Step and then action contribute their own variables into the same per-action
                // collection, so step properties are repeated for every action in the step.
                deploymentStep.ContributeVariables(actionVariables);
                action.ContributeVariables(actionVariables);

                // Container settings are added before the polyfill and before the copies, so they
                // are scoped and indexed like every other action variable.
                actionVariables.ContributeContainerVariables(action.Container);

                // Make sure both of the new and deprecated package variables are added if either is set
                actionVariables.PolyfillDeprecatedPackageVariables();

                // Scoped action variables can be scoped to other actions
                resultManifest.AddScopedActionVariables(actionVariables, action.Id, projectVariables, libraryVariables, tenantVariables);

                // The copies below all read the same per-action collection, so one action variable
                // can appear in the manifest several times under different names or scopes.
                resultManifest.AddUnscopedIndexedActionVariables(actionVariables, action.Name);

                // Adds copies indexed by consuming action and template step name; it does nothing
                // for actions that are not process template usages.
                resultManifest.AddUnscopedIndexedProcessTemplateUsageActionVariables(actionVariables, action.Name);

                // Same check as the unscoped template copy, but the name is indexed by step name
                // only and scoped to the consuming action name.
                resultManifest.AddScopedIndexedProcessTemplateUsageActionVariables(actionVariables, action.Name);

                // Only step variables (as judged by SpecialVariables.IsStepVariable) are copied,
                // indexed by the step name. Every action in a step adds its own copy.
                resultManifest.AddUnscopedIndexedStepVariables(actionVariables, deploymentStep.Name);
            }
        }
    }

    /// <summary>
    /// Convenience overload that has no project, snapshot or reference collections. The result
    /// holds numbers, step and action variables and container variables, plus their scoped and
    /// indexed copies.
    /// </summary>
    public static VariableCollection CollectStepVariables(IProcess process)
    {
        var result = new VariableCollection();
        // With null reference collections, AddScopedActionVariables finds no matches to expand
        // against and falls back to plain action-scoped copies.
        CollectStepVariables(null, null, process, result);
        return result;
    }

    /// <summary>
    /// Records the action's number, its step's name and the step's number. The numbers come from
    /// the process's resolved numbering, not from list positions.
    /// </summary>
    public static void ContributeActionAndStepNumbersAndName(this VariableCollection actionVariables,
        string actionNumber,
        string stepNumber,
        string stepName)
    {
        // Added unscoped in the per-action collection; the action scope is applied later, when the
        // variables are copied into the manifest.
        actionVariables.Add(SpecialVariables.Action.Number, actionNumber);
        actionVariables.Add(SpecialVariables.Action.StepName, stepName);
        actionVariables.Add(SpecialVariables.Step.Number, stepNumber);
    }

    /// <summary>
    /// Each container variable gets a new GUID string as its id, so repeated calls never reuse an
    /// id.
    /// </summary>
    public static void ContributeContainerVariables(this VariableCollection variables, DeploymentActionContainer actionContainer)
    {
        foreach (var var in actionContainer.ContributeVariables())
            variables.Add(new VariableDeclaration(Guid.NewGuid().ToString(), var.Name, var.Value, var.Type));
    }

    /// <summary>
    /// Writes the action id and name, then one variable per property, using the property key as the
    /// variable name. Property keys that match special names are added next to them, not instead of
    /// them.
    /// </summary>
    public static void ContributeActionVariables(this VariableCollection variables, string actionId, string actionName, PropertiesDictionary properties)
    {
        variables.Add(SpecialVariables.Action.Id, actionId);
        variables.Add(SpecialVariables.Action.Name, actionName);

        foreach (var property in properties)
            variables.Add(property.Key, property.Value);
    }

    /// <summary>
    /// Step counterpart of ContributeActionVariables: adds id, name and slug, then each step
    /// property as a variable named by its key.
    /// </summary>
    public static void ContributeStepVariables(this VariableCollection variables, string stepId, string stepName, string stepSlug, PropertiesDictionary properties)
    {
        variables.Add(SpecialVariables.Step.Id, stepId);
        variables.Add(SpecialVariables.Step.Name, stepName);
        variables.Add(SpecialVariables.Step.Slug, stepSlug);

        foreach (var property in properties)
            variables.Add(property.Key, property.Value);
    }

    /// <summary>
    /// A null initiator adds nothing. Otherwise exactly four created-by variables are added: id,
    /// username, display name and email address.
    /// </summary>
    public static void CollectInitiatorVariables(User? initiator, VariableCollection result)
    {
        if (initiator == null)
            return;

        // The user's Id is a wrapped value, so its underlying Value is stored as the variable
        // value.
        result.Add(SpecialVariables.Deployment.CreatedBy.Id, initiator.Id.Value);
        result.Add(SpecialVariables.Deployment.CreatedBy.Username, initiator.Username);
        result.Add(SpecialVariables.Deployment.CreatedBy.DisplayName, initiator.DisplayName);
        result.Add(SpecialVariables.Deployment.CreatedBy.EmailAddress, initiator.EmailAddress);
    }

    /// <summary>
    /// Same four created-by variables as the User overload, taken from an authenticated principal
    /// whose Id is used directly.
    /// </summary>
    public static void CollectInitiatorVariables(IOctopusPrincipal? initiator, VariableCollection result)
    {
        if (initiator == null)
            return;

        result.Add(SpecialVariables.Deployment.CreatedBy.Id, initiator.Id);
        result.Add(SpecialVariables.Deployment.CreatedBy.Username, initiator.Username);
        result.Add(SpecialVariables.Deployment.CreatedBy.DisplayName, initiator.DisplayName);
        result.Add(SpecialVariables.Deployment.CreatedBy.EmailAddress, initiator.EmailAddress);
    }

    /// <summary>
    /// Slices each user-defined variable set against a scenario tied to the process owner, plus the
    /// environment when one is known. Each match is rescoped and added, and some matches also get
    /// role-targeted or action-targeted copies. The project, library and process template sets are
    /// sliced without a null check, so callers must supply them.
    /// </summary>
    public static void CollectUserVariables(Project? project, DeploymentEnvironmentBase? environment,
        VariableCollection? projectVariables,
        VariableCollection? libraryVariables,
        VariableCollection? processTemplateVariables,
        VariableCollection? projectTemplateVariables,
        VariableCollection? projectTemplateParameterValues,
        VariableCollection result,
        IProcess process,
        TagTesterFactory tagTesterFactory)
    {
        // Remains empty unless the environment is ephemeral. HasScopeForEnvironment checks this
        // value, so non-ephemeral environments never have scopes rewritten.
        var parentId = string.Empty;
        // Scoping to the process owner id makes Slice consider only variables that match this
        // owner.
        var scope = new ScopeSpecificationBuilder(ScopeField.OwnerId, process.OwnerId);

        //because the release/runbookRun creation by the API doesn't know what the environment is and therefore won't have resolved variables correctly,
        //we now resolve the project variables in the release/runbookRun creation process in core, against the environment
        if (environment != null)
        {
            // For an ephemeral environment the slice uses the parent environment's id. Variables
            // scoped to the parent are then matched and later rewritten to the ephemeral id.
            // Example: ephemeral env with parent Env-1 matches variables scoped to Env-1.
            if (environment is EphemeralDeploymentEnvironment ephemeralEnv)
            {
                parentId = ephemeralEnv.ParentEnvironmentId;
                scope[ScopeField.Environment] = new ScopeValue(parentId);
            }
            else
            {
                scope[ScopeField.Environment] = new ScopeValue(environment.Id);
            }
        }

        // Tie the variables down so only this project's variables are considered in the smart match
        var gridScenario = new ScopeScenario(scope);

        // Get the variables for the project
        //Iterate over each variable and resolve the environment
        foreach (var variable in projectVariables!.Slice(gridScenario, tagTesterFactory))
        {
            var variableBuilder = new VariableDeclarationBuilder(variable);
            // Rewrites the environment scope only when the variable names the ephemeral parent. A
            // variable scoped to Env-1 (the parent) ends up scoped to the ephemeral environment's
            // own id instead.
            if (environment != null && HasScopeForEnvironment(variable))
            {
                variableBuilder.SetScopeValue(ScopeField.Environment, new ScopeValue(environment.Id));
            }

            // Project variables are additionally marked with the project id and a User scope of
            // "True". The later template-context dictionary looks for scope fields like these.
            var scopedProjectVariable = variableBuilder
                .SetScopeValue(ScopeField.Project, new ScopeValue(project.Id))
                .SetScopeValue(ScopeField.User, new ScopeValue(true.ToString()))
                .Build();

            result.Add(scopedProjectVariable);

            // Each added variable may also produce a role-to-target-role copy and, if its name is
            // indexed by an existing action, an unindexed copy scoped to that action.
            CreateTargetedVersionIfNeeded(result, scopedProjectVariable);
            CreateActionTargetedVersionIfNeeded(result, scopedProjectVariable, process);
        }

        // Get the library set variables
        foreach (var variable in libraryVariables!.Slice(gridScenario, tagTesterFactory))
        {
            // Library variables are handled like project variables but receive only the User
            // marker, not a Project scope.
            var builder = new VariableDeclarationBuilder(variable);

            if (environment != null && HasScopeForEnvironment(variable))
            {
                builder.SetScopeValue(ScopeField.Environment, new ScopeValue(environment.Id));
            }

            var scopedLibraryVariable = builder
                .SetScopeValue(ScopeField.User, new ScopeValue(true.ToString()))
                .Build();
            result.Add(scopedLibraryVariable);

            CreateTargetedVersionIfNeeded(result, scopedLibraryVariable);
            CreateActionTargetedVersionIfNeeded(result, scopedLibraryVariable, process);
        }

        // Get the Process Template variables
        foreach (var variable in processTemplateVariables!.Slice(gridScenario, tagTesterFactory))
        {
            // Process template variables are only rescoped for the environment. They get no
            // Project or User markers and no role or action-targeted copies.
            var builder = new VariableDeclarationBuilder(variable);

            if (environment != null && HasScopeForEnvironment(variable))
            {
                builder.SetScopeValue(ScopeField.Environment, new ScopeValue(environment.Id));
            }

            var scopedProcessTemplateVariable = builder
                .Build();
            result.Add(scopedProcessTemplateVariable);
        }

        // Get the Project Template variables
        if (!string.IsNullOrEmpty(project.ProjectTemplateDetails?.Slug.Value))
        {
            // Project template variables are read only when the project has a non-empty template
            // slug. They are marked with the project, the ProcessTemplateVariableSetType field and
            // the User marker.
            foreach (var variable in projectTemplateVariables!.Slice(gridScenario, tagTesterFactory))
            {
                var builder = new VariableDeclarationBuilder(variable);

                if (environment != null && HasScopeForEnvironment(variable))
                {
                    builder.SetScopeValue(ScopeField.Environment, new ScopeValue(environment.Id));
                }

                // The ProcessTemplateVariableSetType scope added here is what
                // CreateVariableDictionaryScopedToTemplateContext detects when deciding to widen
                // the scope fields it allows.
                var scopedLibraryVariable = builder
                    .SetScopeValue(ScopeField.Project, new ScopeValue(project.Id))
                    .SetScopeValue(ScopeField.ProcessTemplateVariableSetType, new ScopeValue(true.ToString()))
                    .SetScopeValue(ScopeField.User, new ScopeValue(true.ToString()))
                    .Build();
                result.Add(scopedLibraryVariable);

                CreateTargetedVersionIfNeeded(result, scopedLibraryVariable);
                CreateActionTargetedVersionIfNeeded(result, scopedLibraryVariable, process);
            }

            // Get the Project Template Runtime Parameter Value variables
            foreach (var variable in projectTemplateParameterValues!.Slice(gridScenario, tagTesterFactory))
            {
                var builder = new VariableDeclarationBuilder(variable);

                if (environment != null && HasScopeForEnvironment(variable))
                {
                    builder.SetScopeValue(ScopeField.Environment, new ScopeValue(environment.Id));
                }

                var scopedLibraryVariable = builder
                    .SetScopeValue(ScopeField.Project, new ScopeValue(project.Id))
                    .SetScopeValue(ScopeField.User, new ScopeValue(true.ToString()))
                    .Build();
                result.Add(scopedLibraryVariable);

                CreateTargetedVersionIfNeeded(result, scopedLibraryVariable);
                CreateActionTargetedVersionIfNeeded(result, scopedLibraryVariable, process);
            }
        }

        // True only when an ephemeral parent id was recorded and the variable's environment scope
        // includes that parent id. Otherwise the variable keeps its scope as sliced.
        bool HasScopeForEnvironment(VariableDeclaration variable)
        {
            return parentId != string.Empty
                   && variable.Scope.TryGetValue(ScopeField.Environment, out var value)
                   && value.Any(v => v == parentId);
        }
    }

    /// <summary>
    /// For every special variable that has deprecated aliases, each variable found under an alias
    /// gets a matching variable under the current name. The new variable's value is a reference to
    /// the alias, so both names resolve to the same value.
    /// </summary>
    public static void CorrectDeprecatedVariables(VariableCollection result, SpecialVariableCollector specialVariableCollector)
    {
        var variablesWithDeprecatedAliases = specialVariableCollector.GetVariablesWithDeprecatedAliases();

        foreach (var variableWithDeprecatedAlias in variablesWithDeprecatedAliases)
        {
            var correctVariableName = variableWithDeprecatedAlias.Name;

            foreach (var aliasName in variableWithDeprecatedAlias.DeprecatedAliases)
            {
                // Alias names are compared with string Equals, which is case-sensitive ordinal, so
                // aliases differing only in case are not matched.
                var aliasedVariables = result.Where(v => v.Name.Equals(aliasName));

                // ToList takes a snapshot because result is modified inside the loop, and the lazy
                // Where query would otherwise enumerate a changing collection.
                foreach (var aliasedValue in aliasedVariables.ToList())
                {
                    // If a variable with the same name and scope doesn't already exist then add it
                    if (!result.Any(v => v.Name.Equals(correctVariableName) && ((v.Scope == null && aliasedValue.Scope == null) || (v.Scope != null && v.Scope.Equals(aliasedValue.Scope)))))
                    {
                        // Example: alias Old.X exists scoped to A and to B, and New.X exists only
                        // for A. One variable is added: New.X = "#{Old.X}" scoped to B.
                        result.Add(new VariableDeclaration(correctVariableName, "#{" + aliasName + "}", false, aliasedValue.Scope, null));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds package id, feed and version under names keyed by the package reference name, then each
    /// package property under that package's prefix. Unnamed references also get the legacy
    /// unindexed package variables.
    /// </summary>
    public static void ContributeActionPackageVariables(string? packageReferenceName,
        string packageVersion,
        string packageId,
        FeedIdOrName packageFeedIdOrName,
        IDictionary<string, string>? packageProperties,
        string actionName,
        VariableCollection actionVariables)
    {
        actionVariables.Add(SpecialVariables.Action.Packages.PackageId(packageReferenceName), packageId);
        // The feed value is null when no feed id or name is given.
        actionVariables.Add(SpecialVariables.Action.Packages.FeedId(packageReferenceName), packageFeedIdOrName?.Value);
        actionVariables.Add(SpecialVariables.Action.Packages.PackageVersion(packageReferenceName), packageVersion);

        if (packageProperties != null)
        {
            foreach (var propertyKey in packageProperties.Keys)
            {
                actionVariables.Add(SpecialVariables.Action.Packages.Prefix(packageReferenceName) + "." + propertyKey, packageProperties[propertyKey]);
            }
        }

        //legacy variables are still used by runbook runs and releases
        //legacy variables are never indexed
        if (string.IsNullOrEmpty(packageReferenceName))
        {
            // The legacy version variable holds a reference to the action-indexed version variable
            // rather than a copy of the value, so both resolve together at deployment time.
            actionVariables.Add(SpecialVariables.Action.Package.PackageVersion, "#{" + SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.Packages.PackageVersion(packageReferenceName), actionName) + "}");
            actionVariables.Add(SpecialVariables.Action.Packages.OriginalPath(packageReferenceName), "#{" + SpecialVariables.Tentacle.CurrentDeployment.PackageFilePath + "}");
            actionVariables.Add(SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.Packages.OriginalPath(packageReferenceName), actionName), "#{" + SpecialVariables.Tentacle.CurrentDeployment.PackageFilePath + "}");
        }
    }

    /// <summary>
    /// Adds repository URL and commit hash variables named by the Git resource reference, then each
    /// dependency property under that resource's prefix. A primary reference also sets the unnamed
    /// commit hash variable.
    /// </summary>
    static void ContributeActionGitDependencyVariables(this VariableCollection actionVariables,
        GitResourceStepReference selectedGitResource, DeploymentAction action)
    {
        var gitResourceName = selectedGitResource.GitResourceReferenceName;
        if (selectedGitResource.IsPrimaryReference)
        {
            // Only the primary reference writes the unnamed commit hash; every reference also
            // writes its named commit hash below.
            actionVariables.Add(SpecialVariables.Action.GitResource.CommitHash, selectedGitResource.GitReference!.GitCommit);
        }
        actionVariables.Add(SpecialVariables.Action.GitResources.RepositoryUrl(gitResourceName), selectedGitResource.RepositoryUrl);
        actionVariables.Add(SpecialVariables.Action.GitResources.CommitHash(gitResourceName), selectedGitResource.GitReference!.GitCommit);

        // The dependency's properties come from the action's own Git dependency with the same
        // name, not from the snapshot selection.
        var gitDependency = action.GitDependencies.GetByName(gitResourceName);
        foreach (var propertyKey in gitDependency.Properties.Keys)
        {
            actionVariables.Add(
                SpecialVariables.Action.GitResources.Prefix(gitResourceName) + "." + propertyKey,
                gitDependency.Properties[propertyKey]);
        }
    }

    /// <summary>
    /// Applies only to actions whose values come from the project repository, in a project whose
    /// persistence settings are Git-based. It records the project repository URL and commit for
    /// each such values source.
    /// </summary>
    private static void ContributeProjectRepositoryHelmVariables(
        this VariableCollection actionVariables,
        DeploymentAction action,
        Project? project,
        ISnapshot? snapshot)
    {
        if (!action.IsHelmValuesProjectRepositoryAction() ||
            project?.PersistenceSettings is not GitPersistenceSettings gitPersistenceSettings)
        {
            return;
        }

        // The commit is taken from a release's version control reference or a runbook snapshot's
        // Git reference. Any other snapshot type, or a null snapshot, gives null, and then nothing
        // is added.
        var commitSha = snapshot switch
        {
            Release release => release.VersionControlReference?.GitCommit,
            RunbookSnapshot runbookSnapshot => runbookSnapshot.GitReference?.GitCommit,
            _ => null
        };

        if (commitSha is null)
        {
            return;
        }

        // Each Git dependency name parsed from the action's properties gets the same repository
        // URL and commit hash.
        foreach (var gitDependencyName in HelmTemplateValuesSourceParser.GetProjectRepositoryGitDependencyNames(action.Properties))
        {
            actionVariables.Add(SpecialVariables.Action.GitResources.RepositoryUrl(gitDependencyName), gitPersistenceSettings.Url);
            actionVariables.Add(SpecialVariables.Action.GitResources.CommitHash(gitDependencyName), commitSha);
        }
    }

    /// <summary>
    /// Ensures that for each deprecated package variable
    /// Either both the new and deprecated variable is present
    /// OR neither are present
    /// </summary>
    public static void PolyfillDeprecatedPackageVariables(this VariableCollection actionVariables)
    {
        (string DeprecatedName, string DeprecatedReplacementName)[] deprecatedVariables = [
            (SpecialVariables.Action.Package.PackageId, SpecialVariables.Action.Package.NuGetPackageId),
            (SpecialVariables.Action.Package.PackageVersion, SpecialVariables.Action.Package.NuGetPackageVersion),
            (SpecialVariables.Action.Package.FeedId, SpecialVariables.Action.Package.NuGetFeedId),
            ];
        // Only the first variable with each name is checked. When both names exist, or neither
        // does, nothing is added for that pair.
        foreach (var deprecated in deprecatedVariables)
        {
            var newVariable = actionVariables.FirstOrDefault(v => v.Name.Equals(deprecated.DeprecatedReplacementName));
            var oldVariable = actionVariables.FirstOrDefault(v => v.Name.Equals(deprecated.DeprecatedName));

            if (newVariable != null && oldVariable is null)
            {
                // The copy gets a new id and the other name. Example: only the replacement package
                // id is present, so a copy named with the deprecated package id is added.
                actionVariables.Add(newVariable.DuplicateWithId(b => b.Name = deprecated.DeprecatedName));
            }
            else if (newVariable is null && oldVariable != null)
            {
                actionVariables.Add(oldVariable.DuplicateWithId(b => b.Name = deprecated.DeprecatedReplacementName));
            }
        }
    }

    /// <summary>
    /// Adds a variable
    /// </summary>
    public static void AddScopedActionVariables(this VariableCollection result,
        VariableCollection actionVariables,
        string actionId,
        VariableCollection projectVariables = null,
        VariableCollection libraryVariables = null,
        VariableCollection tenantVariables = null)
    {
        // The presence of the originating template slug marks an action as coming from a process
        // template, which switches to scope expansion from the reference collections.
        if (actionVariables.Any(v => v.Name == SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateSlug))
        {
            // First throws if the consuming action name variable is missing. A present but blank
            // value triggers the explicit exception below.
            var processTemplateConsumingActionName = actionVariables.First(v => v.Name == SpecialVariables.Action.ProcessTemplate.ConsumingActionName).Value ?? string.Empty;

            if (string.IsNullOrWhiteSpace(processTemplateConsumingActionName))
            {
                // This should not happen, validation on the consuming action name comes from the snapshot logic, but we want to be safe and not crash everything.
                throw new InvalidOperationException("The process template consuming action name cannot be null or whitespace.");
            }

            foreach (var actionVariable in actionVariables)
            {
                // Finds variables whose name equals this action variable's value and creates one
                // copy per match with that match's scope. The action id and consuming action name
                // are then added to each copy's scope.
                var expandedVariables = ExpandWithResolvedScopes(actionVariable,
                    v =>
                    {
                        v.SetScopeValue(ScopeField.Action, new ScopeValue(actionId));
                        // This is need to make sure that only variables that were used by the action are set.
                        v.SetScopeValue(ScopeField.ProcessTemplateActionName, new ScopeValue(processTemplateConsumingActionName));
                    },
                    projectVariables,
                    libraryVariables,
                    tenantVariables
                );

                // Example: the value is "Web.Port" and the project has Web.Port scoped to Dev and
                // to Prod. Two copies are added, one with Dev and one with Prod, each also scoped
                // to the action and consuming name.
                if (expandedVariables.Count > 0)
                    result.AddRange(expandedVariables);
                else
                {
                    // With no match, the variable falls back to a copy scoped only to the action
                    // id, the same as for non-template actions.
                    result.Add(actionVariable.Duplicate(v => v.SetScope(new ScopeSpecification(ScopeField.Action, actionId))));
                }
            }
        }
        else
        {
            // For ordinary actions each variable is copied with its scope replaced by just the
            // action id.
            foreach (var actionVariable in actionVariables)
                result.Add(actionVariable.Duplicate(v => v.SetScope(new ScopeSpecification(ScopeField.Action, actionId))));
        }
    }

    /// <summary>
    /// Copies each action variable under a name indexed by the action name, keeping its scope.
    /// Step-only variables are left to AddUnscopedIndexedStepVariables.
    /// </summary>
    public static void AddUnscopedIndexedActionVariables(this VariableCollection resultManifest, VariableCollection actionVariables, string actionName)
    {
        foreach (var vari in actionVariables.Where(variable => SpecialVariables.IsActionVariable(variable.Name)))
            resultManifest.Add(vari.Duplicate(v => v.Name = SpecialVariables.IndexActionVariableByKey(vari.Name, actionName)));
    }

    public static void AddUnscopedIndexedProcessTemplateUsageActionVariables(
        this VariableCollection resultManifest,
        VariableCollection actionVariables,
        string actionName)
    {
        // Check if this action is a process template usage
        var consumingActionName = actionVariables
            .FirstOrDefault(v => v.Name == SpecialVariables.Action.ProcessTemplate.ConsumingActionName)
            ?.Value;

        // Actions without a consuming action name are not template usages, and nothing is added.
        if (string.IsNullOrWhiteSpace(consumingActionName))
            return;

        // Check if this action matches the pattern for process template-derived actions
        // Pattern: {ConsumingActionName}-{SomeStepName}
        if (!actionName.StartsWith(consumingActionName + "-"))
            return;

        // Extract the step name portion
        var stepName = actionName.Substring((consumingActionName + "-").Length);

        // Get all action variables to index, excluding the process template metadata variables
        var excludedVariables = new[]
        {
            SpecialVariables.Action.ProcessTemplate.ConsumingActionName,
            SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateSlug,
            SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateVersion,
        };

        // The three template metadata variables are skipped so that only the action's own settings
        // are indexed.
        var actionStepVariansToIndex = actionVariables
            .Where(variable => SpecialVariables.IsActionVariable(variable.Name) && !excludedVariables.Contains(variable.Name))
            .ToList();

        // Index each action variable with the step name pattern
        foreach (var vari in actionStepVariansToIndex)
        {
            // The name is indexed by both consuming action and step name, so usages of the same
            // template under different consuming actions get distinct names.
            var indexedVariableName = SpecialVariables.IndexProcessTemplateActionVariableByStepNameAndKey( vari.Name, consumingActionName, stepName);
            resultManifest.Add(vari.Duplicate(v => v.Name = indexedVariableName));
        }
    }

    public static void AddScopedIndexedProcessTemplateUsageActionVariables(
        this VariableCollection resultManifest,
        VariableCollection actionVariables,
        string actionName)
    {
        // Check if this action is a process template usage
        var consumingActionName = actionVariables
            .FirstOrDefault(v => v.Name == SpecialVariables.Action.ProcessTemplate.ConsumingActionName)
            ?.Value;

        if (string.IsNullOrWhiteSpace(consumingActionName))
            return;

        // Check if this action matches the pattern for process template-derived actions
        // Pattern: {ConsumingActionName}-{SomeStepName}
        if (!actionName.StartsWith(consumingActionName + "-"))
            return;

        // Extract the step name portion
        var stepName = actionName.Substring((consumingActionName + "-").Length);

        // Get all action variables to index, excluding the process template metadata variables
        var excludedVariables = new[]
        {
            SpecialVariables.Action.ProcessTemplate.ConsumingActionName,
            SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateSlug,
            SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateVersion,
        };

        var actionStepVariansToIndex = actionVariables
            .Where(variable => SpecialVariables.IsActionVariable(variable.Name) && !excludedVariables.Contains(variable.Name))
            .ToList();

        // Index each action variable with the step name pattern
        foreach (var vari in actionStepVariansToIndex)
        {
            // Here the name is indexed by step name only, and usages are told apart by the
            // ProcessTemplateActionName scope set below.
            var indexedVariableName = SpecialVariables.IndexProcessTemplateActionVariableByKey(vari.Name, stepName);
            resultManifest.Add(vari.Duplicate(v =>
            {
                v.Name = indexedVariableName;
                // SetScope replaces the copied variable's scope with just the consuming action
                // name.
                v.SetScope(new ScopeSpecification(ScopeField.ProcessTemplateActionName, consumingActionName));
            }));
        }
    }

    /// <summary>
    /// Indexes the variables for the given step name
    /// </summary>
    public static void AddUnscopedIndexedStepVariables(this VariableCollection result, VariableCollection actionVariables, string stepName)
    {
        // Copies only variables recognised as step variables, under names indexed by the step
        // name.
        foreach (var vari in actionVariables.Where(variable => SpecialVariables.IsStepVariable(variable.Name)))
            result.Add(vari.Duplicate(v => v.Name = SpecialVariables.IndexStepVariableByKey(vari.Name, stepName)));
    }

    /// <summary>
    /// A variable with a non-empty role scope gets a second copy whose role values are moved to the
    /// TargetRole field. The original is kept unchanged.
    /// </summary>
    static void CreateTargetedVersionIfNeeded(VariableCollection result, VariableDeclaration scoped)
    {
        if (scoped.Scope.TryGetValue(ScopeField.Role, out var roleScope) && roleScope.Any())
        {
            var newScoped = scoped.Duplicate(v => v.RemoveScope(ScopeField.Role).SetScopeValue(ScopeField.TargetRole, roleScope));
            result.Add(newScoped);
        }
    }

    /// <summary>
    /// For a variable whose name is indexed by an action, an unindexed copy with a new id is added,
    /// scoped to the matching action's id. If no resolved action has that name, nothing is added.
    /// </summary>
    static void CreateActionTargetedVersionIfNeeded(VariableCollection result, VariableDeclaration scoped, IProcess process)
    {
        //only do this for indexed variables
        if (!SpecialVariables.IsIndexedActionVariable(scoped.Name))
            return;

        var actionName = SpecialVariables.GetActionVariableIndex(scoped.Name);
        // Actions are matched by exact name among all resolved actions, and the first match wins
        // when names repeat.
        var action = process.GetAllResolvedActions().FirstOrDefault(x => x.Name == actionName);

        if (action == null)
            return;

        var unindexed = SpecialVariables.GetUnindexedActionVariable(scoped.Name);

        var newScoped = scoped.Builder().SetName(unindexed).NewId()
            .SetScopeValue(ScopeField.Action, new ScopeValue(action.Id));

        result.Add(newScoped);
    }

    /// <summary>
    /// Adds the retention subset and set variables, then a keep count unless the strategy is
    /// Forever.
    /// </summary>
    public static void CollectRetentionPolicyVariables(
        VariableCollection result,
        RetentionPeriod retentionPolicy,
        bool discreteChannelRelease)
    {
        result.Add(new VariableDeclaration(SpecialVariables.Tentacle.CurrentDeployment.RetentionPolicySubset, "<default>"));
        // The tenant segment appears only when a tenant id is defined. The path is made of
        // environment, project, action name and machine ids.
        var groupingTags = "#{if Octopus.Deployment.Tenant.Id}#{Octopus.Deployment.Tenant.Id}/#{/if}#{Octopus.Environment.Id}/#{Octopus.Project.Id}/Step-#{Octopus.Action.Name}/#{Octopus.Machine.Id}";
        // Discrete channel releases add the channel id, so retention is grouped per channel.
        if (discreteChannelRelease) groupingTags += "/#{Octopus.Release.Channel.Id}";
        // The set value ends with a reference to the subset variable, whose default is
        // "<default>".
        result.Add(new VariableDeclaration(SpecialVariables.RetentionPolicySet, $"{groupingTags}/#{{Octopus.Tentacle.CurrentDeployment.RetentionPolicySubset}}"));

        if (retentionPolicy.Strategy == RetentionPeriodStrategy.Forever)
        {
            return;
        }

        // Counts are formatted with invariant culture, so 3 becomes "3". A unit other than Items
        // or Days adds no keep count.
        if (retentionPolicy.Unit == RetentionUnit.Items)
        {
            result.Add(SpecialVariables.RetentionPolicyItemsToKeep, retentionPolicy.QuantityToKeep.ToString(CultureInfo.InvariantCulture));
        }

        if (retentionPolicy.Unit == RetentionUnit.Days)
        {
            result.Add(SpecialVariables.RetentionPolicyDaysToKeep, retentionPolicy.QuantityToKeep.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Finds variables in the non-null reference sources whose name equals this variable's value.
    /// It returns one copy per match, taking the match's scope and then applying scopeModifier, or
    /// an empty list when there are no matches.
    /// </summary>
    public static IReadOnlyList<VariableDeclaration> ExpandWithResolvedScopes(
        this VariableDeclaration variable,
        Action<VariableDeclarationBuilder> scopeModifier,
        params VariableCollection[] referenceSources)
    {
        var variablesWithReferenceToAction = referenceSources
            .Where(s => s != null)
            .SelectMany(s => s.Where(v => v.Name == variable.Value));

        if (!variablesWithReferenceToAction.Any())
            return Array.Empty<VariableDeclaration>();

        return variablesWithReferenceToAction
            .Select(match =>
                variable.Duplicate(
                    v =>
                    {
                        // The scope is rebuilt from a new dictionary, so later changes by
                        // scopeModifier do not alter the matched variable's scope.
                        var newScope = new ScopeSpecification(match.Scope.ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
                        v.SetScope(newScope);
                        scopeModifier(v);
                    }))
            .ToList();
    }

    /// <summary>
    /// For each non-null contributor with tags, the tags are grouped by tag set name. One variable
    /// per tag set is added, named by owner type and tag set name, with the tag names joined by
    /// commas.
    /// </summary>
    public static void CollectTagSetVariables(ICanonicalTagNameMapper tagNameMapper, VariableCollection result, params ITagSetProvider?[] contributors)
    {
        foreach (var contributor in contributors)
        {
            if (contributor == null) continue;

            // Get all tag IDs
            var tagIds = contributor.GetTagIds().ToList();

            // Only add TagSets variable if the entity has tags
            if (tagIds.Any())
            {
                // Map tag IDs to canonical names (name-based canonical form)
                // Group tags by tag set name
                var tagsByTagSet = new Dictionary<string, List<string>>();


                foreach (var tagId in tagIds)
                {
                    // Tag ids with no canonical name are skipped. A contributor whose tags all
                    // fail to map adds no variables.
                    var canonicalName = tagNameMapper.GetCanonicalTagNameFromTagId(tagId);
                    if (canonicalName != null)
                    {
                        var tagCanonicalName = canonicalName.ToTagCanonicalName();
                        var tagSetName = tagCanonicalName.TagSetName.Value;
                        var tagName = tagCanonicalName.TagName.Value;

                        if (!tagsByTagSet.ContainsKey(tagSetName))
                            tagsByTagSet[tagSetName] = new List<string>();

                        // Tag names keep the contributor's order. Example: Region tags East then
                        // West become "East,West".
                        tagsByTagSet[tagSetName].Add(tagName);
                    }
                }

                var ownerType = contributor.OwnerEntityName;

                // Create a variable for each tag set
                foreach (var (tagSetName, tagNames) in tagsByTagSet)
                {
                    var tagNamesString = string.Join(",", tagNames);
                    result.Add(SpecialVariables.TagSets.Field(ownerType, tagSetName), tagNamesString);
                }
            }
        }
    }

    /// <summary>
    /// Builds a dictionary of the variables that apply to one action. Only Action scope is allowed
    /// unless a project template marker is present, in which case template, always-apply, project
    /// and user scopes are allowed too.
    /// </summary>
    public static VariableDictionary CreateVariableDictionaryScopedToTemplateContext(this ReadOnlyVariableCollection variables, string actionId, BaseTagTesterFactory tagTesterFactory)
    {
        // A single variable carrying the ProcessTemplateVariableSetType scope widens the rules for
        // the whole collection.
        var maybeRunningWithinProjectTemplate = variables.Any(v => v.Scope.ContainsKey(ScopeField.ProcessTemplateVariableSetType));

        var allowedScopeFields = new HashSet<ScopeField> { ScopeField.Action };

        if (maybeRunningWithinProjectTemplate)
        {
            allowedScopeFields.Add(ScopeField.ProcessTemplateVariableSetType);
            allowedScopeFields.Add(ScopeField.AlwaysApply);
            allowedScopeFields.Add(ScopeField.Project);
            allowedScopeFields.Add(ScopeField.User);
        }

        // Keeps unscoped variables and those whose scope fields are all allowed. A variable scoped
        // to, say, Environment is dropped before slicing.
        var variablesSubset = new VariableCollection(variables.Where(v =>
            !v.Scope.Any() ||
            v.Scope.Keys.All(scopeField => allowedScopeFields.Contains(scopeField))));

        var scopeSpecification = new ScopeSpecificationBuilder()
            .Set(ScopeField.Action, actionId);

        if (maybeRunningWithinProjectTemplate)
        {
            // true.ToString() yields "True", which matches the "True" values written by
            // CollectUserVariables.
            scopeSpecification.Set(ScopeField.ProcessTemplateVariableSetType, true.ToString());
            scopeSpecification.Set(ScopeField.AlwaysApply, true.ToString());
        }

        var scope = new ScopeScenario(scopeSpecification.Build());

        return variablesSubset.Slice(scope, tagTesterFactory).ToDictionary();
    }
}
