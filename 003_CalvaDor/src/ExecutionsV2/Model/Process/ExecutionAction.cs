/*
 * Models one step action inside an execution process as a data object whose values are all fixed
 * by the primary constructor; only WorkerPoolVariable can be reassigned afterwards. The package,
 * git and Helm-values dependency inputs are copied into private arrays and exposed only as
 * read-only collections. The scope flags feed AppliesToScenarioForDeployments and
 * AppliesToScenarioForRunbooks, which decide whether the action takes part in a given run. IsMatch
 * lets callers find the action by either its Id or its Name. Deep-clone and equality members come
 * from the two class attributes.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Process
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class ExecutionAction(
        string id,
        string name,
        string actionType,
        string actionNumber,
        string workerPoolVariable,
        string stepPackageVersion,
        string gitSourcePackageReferenceId,
        string processTemplateConsumingActionName,
        bool isDisabled,
        bool isRequired,
        bool isSkipped,
        bool appliesToEnvironment,
        bool appliesToChannel,
        bool appliesToTenantTags,
        bool isFromStepPackage,
        bool isProjectRepositoryGitResourceAction,
        bool isStepPackageProjectRepositoryGitResourceAction,
        bool isPackageAction,
        bool isDependencyAction,
        bool isScriptAction,
        bool isHelmValuesProjectRepositoryAction,
        bool mustDownloadPackageOnTarget,
        DeploymentActionContainer container,
        ExecutionActionCondition condition,
        ReferenceCollection targetRoles,
        PropertiesDictionary properties,
        IReadOnlyCollection<ExecutionPackageReference> packages,
        WorkerPoolIdOrName workerPoolIdOrName,
        IReadOnlyCollection<ExecutionGitDependency> gitDependencies,
        IReadOnlyCollection<ExecutionProjectHelmValuesDependency>? projectHelmValuesDependencies,
        ActionCustomProperties customProperties
    ) : INamedAction
    {
        /// <summary>
        /// Id and Name are both accepted as lookup keys by IsMatch.
        /// </summary>
        public string Id { get; private set; } = id;
        public string Name { get; private set; } = name;
        public string ActionType { get; private set; } = actionType;
        /// <summary>
        /// The only property with a public setter, so the worker pool variable can be replaced
        /// after construction; HasWorkerPoolSet reads its current value.
        /// </summary>
        public string WorkerPoolVariable { get; set; } = workerPoolVariable;

        /// <summary>
        /// When a step template is used, it is the version of the step template installed on the project.
        /// </summary>
        public string StepPackageVersion { get; private set; } = stepPackageVersion;

        public bool IsDisabled { get; private set; } = isDisabled;
        public bool IsRequired { get; private set; } = isRequired;
        public DeploymentActionContainer Container { get; private set; } = container;
        public ExecutionActionCondition Condition { get; private set; } = condition;
        public ReferenceCollection TargetRoles { get; private set; } = targetRoles;
        public PropertiesDictionary Properties { get; private set; } = properties;

        /// <summary>
        /// ToArray takes a snapshot, so later changes to the caller's collection do not reach this
        /// action. A null packages argument throws ArgumentNullException during construction.
        /// </summary>
        ExecutionPackageReference[] PackagesArray { get; set; } = packages.ToArray();
        public IReadOnlyCollection<ExecutionPackageReference> Packages => PackagesArray;

        /// <summary>
        /// The constructor parameter is not nullable, but this property is. HasWorkerPoolSet treats
        /// null here as no pool chosen.
        /// </summary>
        public WorkerPoolIdOrName? WorkerPoolIdOrName { get; private set; } = workerPoolIdOrName;

        ExecutionGitDependency[] GitDependenciesArray { get; set; } = gitDependencies.ToArray();

        public IReadOnlyCollection<ExecutionGitDependency> GitDependencies => GitDependenciesArray;

        /// <summary>
        /// A null Helm-values argument becomes an empty array. Packages and git dependencies get no
        /// such fallback and must be non-null.
        /// </summary>
        ExecutionProjectHelmValuesDependency[] ProjectHelmValuesDependenciesArray { get; set; } =
            (projectHelmValuesDependencies ?? []).ToArray();

        public IReadOnlyCollection<ExecutionProjectHelmValuesDependency> ProjectHelmValuesDependencies =>
            ProjectHelmValuesDependenciesArray;

        /// <summary>
        /// The ID of the step template.
        /// </summary>
        public string? StepPackageId => ActionType;

        /// <summary>
        /// All three scope flags must hold and the action must not be skipped. For example, with
        /// AppliesToEnvironment and AppliesToTenantTags true but AppliesToChannel false, the result
        /// is false.
        /// </summary>
        public bool AppliesToScenarioForDeployments()
        {
            return AppliesToEnvironment && AppliesToChannel && AppliesToTenantTags && !IsSkipped;
        }

        /// <summary>
        /// Unlike the deployment check, AppliesToChannel is ignored here. In the same example, with
        /// channel false and nothing skipped, the result is true.
        /// </summary>
        public bool AppliesToScenarioForRunbooks()
        {
            return AppliesToEnvironment && AppliesToTenantTags && !IsSkipped;
        }

        public bool IsMatch(DeploymentActionIdOrName? idOrName)
        {
            // A missing id-or-name never matches.
            if (idOrName == null)
                return false;

            // The Id is compared first, then the Name. A value matches if it equals either one.
            if (idOrName.Value.Equals(Id)) return true;
            if (idOrName.Value.Equals(Name)) return true;

            return false;
        }

        /// <summary>
        /// The action number is a unique identifier that distinguishes actions.
        /// It is used to map deployment targets back to the action for which they participate.
        /// </summary>
        public string ActionNumber { get; private set; } = actionNumber;

        /// <summary>
        /// This is stored from a non-nullable constructor parameter but exposed as nullable.
        /// </summary>
        public string? GitSourcePackageReferenceId { get; private set; } = gitSourcePackageReferenceId;

        /// <summary>
        /// Returns the name of the action that is consuming this step template (if any)
        /// </summary>
        public string? ProcessTemplateConsumingActionName { get; private set; } = processTemplateConsumingActionName;

        public bool IsPackageAction { get; private set; } = isPackageAction;

        public bool MustDownloadPackageOnTarget { get; private set; } = mustDownloadPackageOnTarget;

        public bool IsFromStepPackage { get; private set; } = isFromStepPackage;

        public bool IsStepPackageProjectRepositoryGitResourceAction { get; private set; } =
            isStepPackageProjectRepositoryGitResourceAction;

        public bool IsDependencyAction { get; private set; } = isDependencyAction;
        public bool IsScriptAction { get; private set; } = isScriptAction;

        public bool IsProjectRepositoryGitResourceAction { get; private set; } = isProjectRepositoryGitResourceAction;

        public bool IsHelmValuesProjectRepositoryAction { get; private set; } = isHelmValuesProjectRepositoryAction;

        /// <summary>
        /// True when a pool reference exists or the variable holds non-whitespace text. With no
        /// pool reference and a variable of "  ", the result is false.
        /// </summary>
        public bool HasWorkerPoolSet => WorkerPoolIdOrName != null || !string.IsNullOrWhiteSpace(WorkerPoolVariable);

        public bool IsSkipped { get; private set; } = isSkipped;

        public bool AppliesToEnvironment { get; private set; } = appliesToEnvironment;

        public bool AppliesToChannel { get; private set; } = appliesToChannel;

        public bool AppliesToTenantTags { get; private set; } = appliesToTenantTags;
        /// <summary>
        /// This property is get-only, with no private setter, unlike the other constructor-backed
        /// properties.
        /// </summary>
        public ActionCustomProperties? CustomProperties { get; } = customProperties;

        public override string ToString()
        {
            // used to display in log snippets deeper in the system
            return Name;
        }
    }
}
