/*
 * Collects, for an execution plan, one Git resource dependency per non-skipped action or
 * dependency that sources files from an external Git repository or from the project's own
 * version-controlled repository, and pairs each with the machines that need it. Build reads the
 * project persistence settings and the plan's version control reference once, then turns four
 * action queries into tasks that are awaited together. External dependencies get their credential,
 * URL, file filters and commit from the dependency definition and the action's variables.
 * Project-repository dependencies first check the execution type and persistence settings, then
 * take the URL and credentials from the project's Git settings and the commit from the shared
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Configuration;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class RequiredGitResourceListBuilder : IRequiredGitResourceListBuilder
    {
        /// <summary>
        /// Passed to GetVariableDefinitions whenever an action's variable set is built in Build.
        /// </summary>
        readonly BaseTagTesterFactory tagTesterFactory;
        /// <summary>
        /// Asked once per dependency which machines need that Git resource.
        /// </summary>
        readonly IDeploymentDependencyMachineProvider deploymentDependencyMachineProvider;
        /// <summary>
        /// Supplies the single version control reference that every project-repository dependency
        /// in one Build call shares.
        /// </summary>
        readonly IExecutionPlanVersionControlReferenceProvider executionPlanVersionControlReferenceProvider;
        /// <summary>
        /// Supplies the persistence settings, read once per Build and shared by every
        /// project-repository dependency.
        /// </summary>
        readonly IProjectPersistenceSettingsProvider projectPersistenceSettingsProvider;

        public RequiredGitResourceListBuilder(BaseTagTesterFactory tagTesterFactory,
                                              IDeploymentDependencyMachineProvider deploymentDependencyMachineProvider,
                                              IExecutionPlanVersionControlReferenceProvider releaseVersionControlReferenceProvider,
                                              IProjectPersistenceSettingsProvider projectPersistenceSettingsProvider)
        {
            this.tagTesterFactory = tagTesterFactory;
            this.deploymentDependencyMachineProvider = deploymentDependencyMachineProvider;
            // The constructor parameter is named releaseVersionControlReferenceProvider, but it is
            // the same object stored in this field.
            this.executionPlanVersionControlReferenceProvider = releaseVersionControlReferenceProvider;
            this.projectPersistenceSettingsProvider = projectPersistenceSettingsProvider;
        }

        /// <summary>
        /// Returns one entry per qualifying, non-skipped action or dependency. External
        /// dependencies come first, then project-repository actions, then step package actions,
        /// then Helm values dependencies, because that is the order in which the tasks are added.
        /// </summary>
        public async Task<IReadOnlyList<DependencyRequiredByActionBeforeLeasing>> Build(
            ExecutionPlan plan,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // Both values are awaited before any dependency task is created, so every
            // project-repository entry sees the same settings and commit reference.
            var projectPersistenceSettings = await projectPersistenceSettingsProvider.GetPersistenceSettings(cancellationToken);

            var releaseVersionControlReference = await executionPlanVersionControlReferenceProvider.GetVersionControlReference(cancellationToken);

            var tasks = new List<Task<DependencyRequiredByActionBeforeLeasing>>();

            // Each Git dependency of an action becomes its own entry, so an action with two
            // dependencies yields two tasks. Unlike the other three queries, these variable
            // definitions are built with the process passed in. The skip check reads the owning
            // action's skip flag.
            tasks.AddRange(plan.Process.GetEnabledActionsWithExternalGitRepositoryDependencies()
                               .SelectMany(action => action.GitDependencies.Select(gitDependency => new ExternalGitRepositoryDependencyActionWithVariables(action, gitDependency, plan.Manifest.GetVariableDefinitions(tagTesterFactory, action, null, plan.Process))))
                               .Where(actionWithVariables => !actionWithVariables.IsSkipped)
                               .Select(actionWithVariables => GetExternalGitRepositoryRequiredDependency(plan, actionWithVariables, taskLog, cancellationToken)));

            // One entry per action, passing a null dependency name and null filters.
            // CreateGitResourceDependency then uses an empty name and reads the filters from the
            // action's variables.
            tasks.AddRange(plan.Process.GetEnabledActionsWithProjectGitRepositoryDependency()
                               .Select(action => new ProjectGitRepositoryDependencyActionWithVariables(action, new ImmutableVariableDictionary(plan.Manifest.GetVariableDefinitions(tagTesterFactory, action, null, null))))
                               .Where(actionWithVariables => !actionWithVariables.IsSkipped)
                               .Select(actionWithVariables => GetProjectGitRepositoryRequiredDependency(plan, projectPersistenceSettings, releaseVersionControlReference, actionWithVariables.Action, actionWithVariables.Variables, null, null, taskLog, cancellationToken)));

            // Step package actions take the same path as the previous query once they pass the
            // IsStepPackageProjectRepositoryGitResourceAction filter.
            tasks.AddRange(plan.Process.GetEnabledActionsFromStepPackages()
                               .Where(action => action.IsStepPackageProjectRepositoryGitResourceAction)
                               .Select(action => new ProjectGitRepositoryDependencyActionWithVariables(action, new ImmutableVariableDictionary(plan.Manifest.GetVariableDefinitions(tagTesterFactory, action, null, null))))
                               .Where(actionWithVariables => !actionWithVariables.IsSkipped)
                               .Select(actionWithVariables => GetProjectGitRepositoryRequiredDependency(plan, projectPersistenceSettings, releaseVersionControlReference, actionWithVariables.Action, actionWithVariables.Variables, null, null, taskLog, cancellationToken)));

            // One entry per Helm values dependency of the action, carrying that dependency's name
            // and filters. If its filters are null, they still fall back to the filter variable.
            tasks.AddRange(plan.Process.GetEnabledActionsWithProjectGitRepositoryHelmValues()
                               .Where(action => action.IsHelmValuesProjectRepositoryAction)
                               .SelectMany(action => action.ProjectHelmValuesDependencies
                                                           .Select(helmDep => new ProjectGitRepositoryHelmValuesDependencyActionWithVariables(action, helmDep.GitDependencyName, helmDep.FilePathFilters, plan.Manifest.GetVariableDefinitions(tagTesterFactory, action, null, null))))
                               .Where(actionWithVariables => !actionWithVariables.IsSkipped)
                               .Select(actionWithVariables => GetProjectGitRepositoryRequiredDependency(
                                           plan,
                                           projectPersistenceSettings,
                                           releaseVersionControlReference,
                                           actionWithVariables.Action,
                                           actionWithVariables.Variables,
                                           actionWithVariables.GitDependencyName,
                                           actionWithVariables.FilePathFilters,
                                           taskLog,
                                           cancellationToken)));

            // WhenAll returns results in the same order as the tasks list. If any task throws,
            // such as a ControlledFailureException for a missing commit, this await rethrows and
            // no list is returned.
            return await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Resolves the commit, the credential and the variable-evaluated URL and filters, builds
        /// the resource identity from them, and then asks the machine provider which machines need
        /// it.
        /// </summary>
        async Task<DependencyRequiredByActionBeforeLeasing> GetExternalGitRepositoryRequiredDependency(
            ExecutionPlan plan,
            ExternalGitRepositoryDependencyActionWithVariables actionWithVariables,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // Positional deconstruction of the record, where GitResourceRepositoryDetails lands in
            // gitDependency.
            var (action, gitDependency, variables) = actionWithVariables;

            var actionPackageReference = new ActionPackageReferenceName(action.Id, gitDependency.Name, gitDependency.StepPackageInputsReferenceId);
            // Runs before any credential or machine work, so a missing commit fails this
            // dependency early.
            var commit = GetCommit(action, gitDependency, variables);

            GitRepositoryAccessCredential credentials;
            // A Reference credential is used only when an id is also present. A Reference type
            // with a null id falls through to the anonymous branch.
            if (gitDependency.GitCredentialType == Server.ExecutionsV2.MessageContracts.ServiceBus.ExecutionGitCredentialType.Reference
                && gitDependency.GitCredentialId != null)
            {
                // Only the presence of the ConsumingActionName property key is checked, not its
                // value, to choose the PlatformHub reference variant.
                credentials = action.Properties.ContainsKey(SpecialVariables.Action.ProcessTemplate.ConsumingActionName)
                                  ? new PlatformHubReferenceGitRepositoryAccessCredential(gitDependency.GitCredentialId)
                                  : new ReferenceGitRepositoryAccessCredential(gitDependency.GitCredentialId);
            }
            else if (gitDependency.GitCredentialType == Server.ExecutionsV2.MessageContracts.ServiceBus.ExecutionGitCredentialType.GitHubApp
                     && gitDependency.GitHubConnectionId != null)
            {
                credentials = new GitHubAppConnectionGitRepositoryAccessCredential(gitDependency.GitHubConnectionId);
            }
            else
            {
                // Reached for any other credential type, and for a Reference or GitHubApp type
                // that lacks its id.
                credentials = new AnonymousGitRepositoryAccessCredential();
            }

            // The repository URI and each filter may contain variable expressions, which are
            // evaluated against this action's variables.
            var url = variables.EvaluateIgnoringErrors(gitDependency.RepositoryUri);
            var filePathFilters = gitDependency.FilePathFilters
                                               .Select(filter => variables.EvaluateIgnoringErrors(filter))
                                               .ToArray();
            var gitResourceIdentity = new GitResourceIdentity(url, new Server.MessageContracts.Git.GitCommit(commit), filePathFilters, credentials);

            // The package identity reuses the Git resource identity's Id and Version, with an
            // empty string as the third argument.
            var requiredMachines = await deploymentDependencyMachineProvider.GetMachinesRequiringPackage(plan, action, variables, [new PackageIdentity(gitResourceIdentity.Id, gitResourceIdentity.Version, string.Empty)], null, taskLog, cancellationToken);

            return new GitResourceRequiredByActionBeforeLeasing(actionPackageReference, gitResourceIdentity, requiredMachines);
        }

        /// <summary>
        /// A primary dependency first reads the single-resource commit variable. If that is null,
        /// or the dependency is not primary, it reads the per-name variable CommitHash(name). For
        /// example, a non-primary dependency named "docs" consults only CommitHash("docs"). If
        /// neither yields a value, a ControlledFailureException names the action.
        /// </summary>
        static string GetCommit(ExecutionAction action, ExecutionGitDependency gitDependency, ImmutableVariableDictionary variables)
        {
            var commit = gitDependency.IsPrimaryDependency
                             ? variables.Get(SpecialVariables.Action.GitResource.CommitHash)
                             : null;

            commit ??= variables.Get(SpecialVariables.Action.GitResources.CommitHash(gitDependency.Name))
                       ?? throw new ControlledFailureException($"Git commit(s) is required by '{action.Name}', but has not been specified.");
            return commit;
        }

        /// <summary>
        /// Supports only Deployment and Runbook executions and throws for any other type. The two
        /// branches check in different orders. A deployment checks the reference before the
        /// settings, while a runbook checks the settings before the reference. So when both are
        /// missing, the message differs by execution type.
        /// </summary>
        async Task<DependencyRequiredByActionBeforeLeasing> GetProjectGitRepositoryRequiredDependency(ExecutionPlan plan,
            PersistenceSettings? projectPersistenceSettings,
            SnapshotGitReference? versionControlReference,
            ExecutionAction action,
            ImmutableVariableDictionary variables,
            string? gitDependencyName,
            string[]? filePathFilters,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // A deployment needs a version control reference, and the project must use
            // GitPersistenceSettings.
            if (plan.Execution.ExecutionType == ExecutionType.Deployment)
            {
                if (versionControlReference == null)
                {
                    throw new ControlledFailureException($"Action '{action.Name}' is configured to source files from the projects version control repository, but this release is not version controlled.");
                }

                if (projectPersistenceSettings is GitPersistenceSettings gitPersistenceSettings)
                {
                    return await CreateGitResourceDependency(plan, versionControlReference, action, variables, gitDependencyName, filePathFilters, taskLog, gitPersistenceSettings, cancellationToken);
                }
                else
                {
                    throw new ControlledFailureException($"Action '{action.Name}' is configured to source files from the projects version control repository, but this project is not version controlled. Please check the configuration of the step and try again.");
                }
            }

            if (plan.Execution.ExecutionType == ExecutionType.Runbook)
            {
                // The property pattern matches only when the settings are GitPersistenceSettings
                // and ConversionState.RunbooksAreInGit is true. Null settings, other settings
                // types, or a null ConversionState all go to the else branch.
                if (projectPersistenceSettings is GitPersistenceSettings { ConversionState.RunbooksAreInGit: true } gitPersistenceSettings)
                {
                    if (versionControlReference == null)
                    {
                        throw new ControlledFailureException($"Action '{action.Name}' is configured to source files from the projects version control repository, but this runbook run is not version controlled.");
                    }

                    return await CreateGitResourceDependency(plan, versionControlReference, action, variables, gitDependencyName, filePathFilters, taskLog, gitPersistenceSettings, cancellationToken);
                }
                else
                {
                    throw new ControlledFailureException($"Action '{action.Name}' is configured to source files from the projects version control repository, but this project is not version controlled or runbooks are not stored in Git. Please check the configuration of the step and try again.");
                }
            }

            // Reached for any execution type other than Deployment or Runbook.
            throw new ControlledFailureException("Unsupported plan type.");
        }

        /// <summary>
        /// Unlike the external path, the URL and credentials come from the project's Git
        /// persistence settings rather than from variables, and the commit comes from the shared
        /// version control reference.
        /// </summary>
        async Task<DependencyRequiredByActionBeforeLeasing> CreateGitResourceDependency(ExecutionPlan plan,
            SnapshotGitReference versionControlReference,
            ExecutionAction action,
            ImmutableVariableDictionary variables,
            string? gitDependencyName,
            string[]? filePathFilters,
            ITaskLog taskLog, GitPersistenceSettings gitPersistenceSettings,
            CancellationToken cancellationToken)
        {
            // A null dependency name becomes an empty string. The package reference id is the
            // action's GitSourcePackageReferenceId.
            var actionPackageReference = new ActionPackageReferenceName(action.Id, gitDependencyName ?? string.Empty, action.GitSourcePackageReferenceId);
            // Null filters are read from the FilePathFilters variable, split on the characters of
            // Environment.NewLine. Filters passed in, as the Helm values path does, are used
            // unchanged.
            filePathFilters ??= variables.GetStrings(SpecialVariables.Action.GitRepository.FilePathFilters, Environment.NewLine.ToCharArray()).ToArray();

            var gitResourceIdentity = new GitResourceIdentity(gitPersistenceSettings.Url, new Server.MessageContracts.Git.GitCommit(versionControlReference.GitCommit), filePathFilters, gitPersistenceSettings.Credentials);

            // Same machine lookup as the external path, with a package identity derived from the
            // resource identity.
            var requiredMachines = await deploymentDependencyMachineProvider.GetMachinesRequiringPackage(plan,
                action,
                variables,
                [new PackageIdentity(gitResourceIdentity.Id, gitResourceIdentity.Version, string.Empty)],
                null,
                taskLog,
                cancellationToken);

            return new GitResourceRequiredByActionBeforeLeasing(actionPackageReference, gitResourceIdentity, requiredMachines);
        }

        /// <summary>
        /// The secondary constructor wraps the VariableDictionary from GetVariableDefinitions in an
        /// ImmutableVariableDictionary so the positional record holds the immutable form.
        /// </summary>
        record ExternalGitRepositoryDependencyActionWithVariables(ExecutionAction Action, ExecutionGitDependency GitResourceRepositoryDetails, ImmutableVariableDictionary Variables)
        {
            public ExternalGitRepositoryDependencyActionWithVariables(ExecutionAction action, ExecutionGitDependency gitResourceRepositoryDetails, VariableDictionary variables) : this(
                action,
                gitResourceRepositoryDetails,
                new ImmutableVariableDictionary(variables))
            {
            }

            /// <summary>
            /// Reads the skip flag indexed by this action's name, and defaults to false when it is
            /// not set.
            /// </summary>
            public bool IsSkipped => Variables.GetFlag(SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.IsSkipped, Action.Name), false);
        }

        /// <summary>
        /// Built directly with an ImmutableVariableDictionary in Build, so it needs no converting
        /// constructor.
        /// </summary>
        record ProjectGitRepositoryDependencyActionWithVariables(ExecutionAction Action, ImmutableVariableDictionary Variables)
        {
            public bool IsSkipped => Variables.GetFlag(SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.IsSkipped, Action.Name), false);
        }

        /// <summary>
        /// Carries the Helm values dependency's name and optional filters through to
        /// GetProjectGitRepositoryRequiredDependency.
        /// </summary>
        record ProjectGitRepositoryHelmValuesDependencyActionWithVariables(ExecutionAction Action, string GitDependencyName, string[]? FilePathFilters, ImmutableVariableDictionary Variables)
        {
            public ProjectGitRepositoryHelmValuesDependencyActionWithVariables(ExecutionAction action, string gitDependencyName, string[]? filePathFilters, VariableDictionary variables) : this(action,
                gitDependencyName,
                filePathFilters,
                new ImmutableVariableDictionary(variables))
            {
            }

            /// <summary>
            /// Same skip check as the other records, keyed by the owning action's name.
            /// </summary>
            public bool IsSkipped => Variables.GetFlag(SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.IsSkipped, Action.Name), false);
        }
    }
}
