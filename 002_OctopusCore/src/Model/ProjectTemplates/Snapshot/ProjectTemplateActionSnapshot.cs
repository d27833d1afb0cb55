/*
 * Captures a deployment action as a standalone record that can be serialized and copied without
 * sharing mutable collections with its source. Create builds one from a DeploymentAction: it
 * reduces the typed environment, channel and tenant tag references to plain strings, and it
 * deep-clones the container, packages, git dependencies and properties. DeepClone copies an
 * existing snapshot in the same way. Both paths go through the protected constructor, which
 * Json.NET also uses when deserializing. That constructor is where git dependencies are wrapped in
 * a read-only view.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Resources;
using Octopus.Variables;

namespace Octopus.Core.Model.ProjectTemplates.Snapshot
{
    /// <summary>
    /// A snapshot of a deployment action, used by ProjectTemplateSnapshot.
    /// </summary>
    [GenerateIEquatable]
    public partial record ProjectTemplateActionSnapshot
        : IDeepCloneable<ProjectTemplateActionSnapshot>, IMayBeFromAStepPackage
    {
        /// <summary>
        /// Being protected, this constructor is reached from outside only through Create, DeepClone
        /// or Json.NET, which binds JSON properties to these parameters by name. Renaming a
        /// parameter would therefore stop the matching field from deserializing.
        /// </summary>
        [JsonConstructor]
        protected ProjectTemplateActionSnapshot(
            string Id,
            string Name,
            [CanBeNull] string Slug,
            string ActionType,
            [CanBeNull] string Notes,
            WorkerPoolIdOrName WorkerPoolIdOrName,
            [CanBeNull] string WorkerPoolVariable,
            [NotNull] ProjectTemplateDeploymentActionContainerSnapshot Container,
            bool IsDisabled,
            bool IsRequired,
            [NotNull] List<string> Environments,
            [CanBeNull] string EnvironmentsVariable,
            [NotNull] List<string> ExcludedEnvironments,
            [CanBeNull] string ExcludedEnvironmentsVariable,
            [NotNull] List<string> Channels,
            [CanBeNull] string ChannelsVariable,
            [NotNull] List<string> TenantTags,
            [CanBeNull] string TenantTagsVariable,
            [NotNull] PackageReferenceCollection Packages,
            [NotNull] GitDependencyCollection GitDependencies,
            DeploymentActionCondition Condition,
            [NotNull] Dictionary<string, PropertyValue> Properties,
            [CanBeNull] string StepPackageVersion,
            [CanBeNull] StepPackageInputs Inputs)
        {
            // Lists, the dictionary and the collections are stored as passed, not copied.
            // Snapshots stay independent of their source only because Create and DeepClone hand in
            // fresh copies.
            this.Id = Id;
            this.Name = Name;
            this.Slug = Slug;
            this.ActionType = ActionType;
            this.Notes = Notes;
            this.WorkerPoolIdOrName = WorkerPoolIdOrName;
            this.WorkerPoolVariable = WorkerPoolVariable;
            this.Container = Container;
            this.IsDisabled = IsDisabled;
            this.IsRequired = IsRequired;
            this.Environments = Environments;
            this.EnvironmentsVariable = EnvironmentsVariable;
            this.ExcludedEnvironments = ExcludedEnvironments;
            this.ExcludedEnvironmentsVariable = ExcludedEnvironmentsVariable;
            this.Channels = Channels;
            this.ChannelsVariable = ChannelsVariable;
            this.TenantTags = TenantTags;
            this.TenantTagsVariable = TenantTagsVariable;
            this.Packages = Packages;
            // The writable collection is exposed only as a read-only view, so the property type
            // differs from the parameter type. DeepClone has to rebuild a GitDependencyCollection
            // from that view before calling back into this constructor.
            this.GitDependencies = GitDependencies.AsReadOnly();
            this.Condition = Condition;
            this.Properties = Properties;
            this.StepPackageVersion = StepPackageVersion;
            this.Inputs = Inputs;
        }

        public bool IsEnabledAction => !IsDisabled;
        /// <summary>
        /// Relies on Packages being non-null, as its annotation requires. An empty collection gives
        /// false.
        /// </summary>
        public bool HasPackages => Packages.Count > 0;

        public string Id { get; init; }
        public string Name { get; init; }
        [CanBeNull] public string Slug { get; init; }
        public string ActionType { get; init; }
        [CanBeNull] public string Notes { get; init; }
        public WorkerPoolIdOrName WorkerPoolIdOrName { get; init; }
        [CanBeNull] public string WorkerPoolVariable { get; init; }
        [NotNull] public ProjectTemplateDeploymentActionContainerSnapshot Container { get; init; }
        public bool IsDisabled { get; init; }
        public bool IsRequired { get; init; }
        [NotNull] public List<string> Environments { get; init; }
        [CanBeNull] public string EnvironmentsVariable { get; init; }
        [NotNull] public List<string> ExcludedEnvironments { get; init; }
        [CanBeNull] public string ExcludedEnvironmentsVariable { get; init; }
        [NotNull] public List<string> Channels { get; init; }
        [CanBeNull] public string ChannelsVariable { get; init; }
        [NotNull] public List<string> TenantTags { get; init; }
        [CanBeNull] public string TenantTagsVariable { get; init; }
        [NotNull] public PackageReferenceCollection Packages { get; init; }
        [NotNull] public ReadOnlyGitDependencyCollection GitDependencies { get; init; }
        public DeploymentActionCondition Condition { get; init; }
        [NotNull] public Dictionary<string, PropertyValue> Properties { get; init; }
        /// <summary>
        /// Not stored or passed to the constructor. It always mirrors ActionType, so changing
        /// ActionType through an init or with-expression also changes the reported step package id.
        /// </summary>
        public string StepPackageId => ActionType;
        [CanBeNull] public string StepPackageVersion { get; init; }
        [CanBeNull] public StepPackageInputs Inputs { get; init; }

        /// <summary>
        /// Each typed reference is flattened to its Value, so an action with two environment
        /// references yields a two-string Environments list. Container, packages, git dependencies
        /// and properties are cloned. Condition, WorkerPoolIdOrName and Inputs are passed through
        /// as the same values the action holds.
        /// </summary>
        public static ProjectTemplateActionSnapshot Create(DeploymentAction action)
            => new(
                action.Id,
                action.Name,
                action.Slug,
                action.ActionType,
                action.Notes,
                action.WorkerPoolIdOrName,
                action.WorkerPoolVariable,
                ProjectTemplateDeploymentActionContainerSnapshot.Create(action.Container),
                action.IsDisabled,
                action.IsRequired,
                action.Environments.Select(e => e.Value).ToList(),
                action.EnvironmentsVariable,
                action.ExcludedEnvironments.Select(e => e.Value).ToList(),
                action.ExcludedEnvironmentsVariable,
                action.Channels.Select(c => c.Value).ToList(),
                action.ChannelsVariable,
                action.TenantTags.Select(t => t.Value).ToList(),
                action.TenantTagsVariable,
                action.Packages.DeepClone(),
                action.GitDependencies.DeepClone(),
                action.Condition,
                action.Properties.DeepClone(),
                action.StepPackageVersion,
                action.Inputs);

        /// <summary>
        /// The string lists only need ToList, because strings are immutable and a fresh list is
        /// enough to separate them. The properties dictionary is rebuilt with every PropertyValue
        /// cloned, and Inputs is cloned only when it is non-null. Condition and WorkerPoolIdOrName
        /// are reused as they stand.
        /// </summary>
        public ProjectTemplateActionSnapshot DeepClone() => new(
            this.Id,
            this.Name,
            this.Slug,
            this.ActionType,
            this.Notes,
            this.WorkerPoolIdOrName,
            this.WorkerPoolVariable,
            this.Container.DeepClone(),
            this.IsDisabled,
            this.IsRequired,
            this.Environments.ToList(),
            this.EnvironmentsVariable,
            this.ExcludedEnvironments.ToList(),
            this.ExcludedEnvironmentsVariable,
            this.Channels.ToList(),
            this.ChannelsVariable,
            this.TenantTags.ToList(),
            this.TenantTagsVariable,
            this.Packages.DeepClone(),
            new GitDependencyCollection(this.GitDependencies),
            this.Condition,
            this.Properties.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.DeepClone()),
            this.StepPackageVersion,
            this.Inputs?.DeepClone());
    }
}
