/*
 * Models one deployment process action: its type, notes, worker pool, container, properties,
 * package and Git references, and the rules that decide where it runs. The AppliesToEnvironment,
 * AppliesToChannel and AppliesToTenantTags methods decide whether the action runs for a given
 * environment, channel or tenant. Each takes its list from the stored collection, or from a
 * comma-separated variable when the action comes from a process template or the variables come
 * from a project template. Other members find packages by id or name, contribute the action's
 * variables, and decide whether the action can be skipped. Duplicate, the copy constructor behind
 * DeepClone, Equals and GetHashCode copy and compare every stored member.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Ocl.Converters;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Variables;
using Octopus.Variables.Special;
using SpecialVariables = Octopus.Variables.Special.SpecialVariables;

namespace Octopus.Core.Model.Projects
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    [DebuggerDisplay("{Name} ({ActionType})")]
    public partial class DeploymentAction : IContributeVariables, ICanChangeSlug, IMayBeFromAStepPackage, IDeepCloneable<DeploymentAction>, IEquatable<DeploymentAction>
    {
        /// <summary>
        /// Variable name under which ContributeVariables publishes the serialized Inputs of a
        /// step-package action.
        /// </summary>
        public const string InputsVariable = "Octopus.StepPackages.StepExecutorInputs";
        /// <summary>
        /// Each new action gets a fresh GUID string as its Id and an empty container, so Container
        /// is non-null unless a caller later assigns null.
        /// </summary>
        public DeploymentAction()
        {
            Id = Guid.NewGuid().ToString();
            Container = new DeploymentActionContainer();
        }

        /// <summary>
        /// These collections are get-only, so Json.NET must populate the existing instance
        /// (ObjectCreationHandling.Reuse) rather than try to replace it during deserialization.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public ReferenceCollection<DeploymentEnvironmentIdOrName> Environments { get; } = new();

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public ReferenceCollection<DeploymentEnvironmentIdOrName> ExcludedEnvironments { get; } = new();

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public ReferenceCollection<ChannelIdOrName> Channels { get; } = new();

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public ReferenceCollection<TagCanonicalIdOrName> TenantTags { get; } = new();

        /// <summary>
        /// The packages used by the step. Packages should only added here, and never modified. When packages
        /// for an actual should change, a new package reference should be added with the new package version.
        /// This is required because old deployments need to reference the packages that were defined for that
        /// deployment.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public PackageReferenceCollection Packages { get; } = new();

        /// <summary>
        /// Reuse applies here too, since GitDependencies has no setter.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public GitDependencyCollection GitDependencies { get; } = new();

        /// <summary>
        /// Reuse lets deserialization fill the dictionary created by the initializer.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public PropertiesDictionary Properties { get; } = new();

        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Private setter: callers change it only through ChangeSlug, which validates the value, or
        /// through Duplicate and the copy constructor.
        /// </summary>
        public string Slug { get; private set; }

        public string ActionType { get; set; }

        public string Notes { get; set; }

        /// <summary>
        /// Serialized to JSON as WorkerPoolId and to OCL as worker_pool, although the property
        /// holds either an id or a name.
        /// </summary>
        [JsonProperty("WorkerPoolId")]
        [OclName("worker_pool")]
        public WorkerPoolIdOrName WorkerPoolIdOrName { get; set; }

        public string WorkerPoolVariable { get; set; }

        public DeploymentActionContainer Container { get; set; }

        /// <summary>
        /// True when either a fixed pool is chosen or a pool variable has non-whitespace text; the
        /// variable text itself is not evaluated here.
        /// </summary>
        [JsonIgnore]
        public bool HasWorkerPoolSet => WorkerPoolIdOrName != null || !string.IsNullOrWhiteSpace(WorkerPoolVariable);

        public bool IsDisabled { get; set; }

        [JsonIgnore]
        public bool Enabled => !IsDisabled;

        public bool IsRequired { get; set; }

        /// <summary>
        /// Only package actions and deploy-release actions count for project versioning.
        /// </summary>
        [JsonIgnore]
        public bool CanBeUsedForProjectVersioning => this.IsPackageAction() || this.IsDeployReleaseAction();

        /// <summary>
        /// These four hold variable expressions that can replace the matching collection in the
        /// AppliesTo methods. They are only read when the action or its variables come from a
        /// template.
        /// </summary>
        public string EnvironmentsVariable { get; set; }
        public string ExcludedEnvironmentsVariable { get; set; }
        public string ChannelsVariable { get; set; }
        public string TenantTagsVariable { get; set; }

        public DeploymentActionCondition Condition { get; set; }

        /// <summary>
        /// Alias of ActionType for IMayBeFromAStepPackage; it is not serialized, so ActionType
        /// alone carries the value.
        /// </summary>
        [JsonIgnore]
        public string StepPackageId => ActionType;

        /// <summary>
        /// DefaultValueHandling.Ignore leaves this and the next two members out of the JSON when
        /// they are null.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string StepPackageVersion { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public StepPackageInputs? Inputs { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public CommunityActionTemplateSnapshot? CommunityActionTemplateSnapshot { get; private set; }

        /// <summary>
        /// Null or empty input is ignored silently. An unchanged slug returns before validation, so
        /// Ensure.SlugIsValid runs only on a real change.
        /// </summary>
        public void ChangeSlug(string slug)
        {
            if (string.IsNullOrEmpty(slug))
                return;

            if (Slug == slug)
                return;

            Ensure.SlugIsValid(slug);

            Slug = slug;
        }

        /// <summary>
        /// Rejects the whole snapshot with a DomainException if any parameter is both sensitive and
        /// has a default, leaving the previous snapshot in place.
        /// </summary>
        public void ChangeCommunityActionTemplateSnapshot(CommunityActionTemplateSnapshot communityActionTemplateSnapshot)
        {
            if (communityActionTemplateSnapshot.Parameters.Any(p => p.IsSensitive() && p.HasDefault))
            {
                throw new DomainException("Community action template parameters cannot be sensitive and have a default value.");
            }

            CommunityActionTemplateSnapshot = communityActionTemplateSnapshot;
        }

        /// <summary>
        /// Matches Id with the default string comparison but Name ignoring case. A null array
        /// yields false through the ?. and == true pattern.
        /// </summary>
        public bool IsSkipped(string[] skipped) =>
            skipped?.Contains(Id) == true || skipped?.Contains(Name, StringComparer.OrdinalIgnoreCase) == true;

        /// <summary>
        /// Decides inclusion from the included and excluded environment lists. Lists from variables
        /// are used only for template-derived actions or variables. Otherwise the stored
        /// collections apply even when the variable properties are set.
        /// </summary>
        public bool AppliesToEnvironment(
            DeploymentEnvironmentBase environment,
            ReadOnlyVariableCollection? variables,
            BaseTagTesterFactory tagTesterFactory)
        {
            // When the environment has a source environment, matching uses the source id and an
            // empty name, so the environment's own name is not passed in.
            var (environmentId, sourceEnvironmentId) = environment.GetEnvironmentIds();
            var queryEnv = sourceEnvironmentId ?? environmentId;
            var envName = sourceEnvironmentId is not null
                ? string.Empty
                : environment.Name;

            var includedEnvironments = Environments;
            var excludedEnvironments = ExcludedEnvironments;

            // Either variable being non-empty triggers re-evaluation of both lists. A variable
            // that evaluates to null yields an empty list, not the stored one.
            if (!string.IsNullOrEmpty(EnvironmentsVariable) || !string.IsNullOrEmpty(ExcludedEnvironmentsVariable))
            {
                if (IsFromAnyProcessTemplateStep() || variables.IsFromProjectTemplate())
                {
                    // The dictionary is scoped to this action's Id, so template-context variables
                    // resolve for this action.
                    var dict = variables.CreateVariableDictionaryScopedToTemplateContext(Id, tagTesterFactory);
                    includedEnvironments = dict.Evaluate(EnvironmentsVariable)?
                                               .Split(',', StringSplitOptions.RemoveEmptyEntries)
                                               .Select(id => id.ToDeploymentEnvironmentIdOrName())
                                               .ToReferenceCollection()
                                           ?? new ReferenceCollection<DeploymentEnvironmentIdOrName>();
                    excludedEnvironments = dict.Evaluate(ExcludedEnvironmentsVariable)?
                                               .Split(',', StringSplitOptions.RemoveEmptyEntries)
                                               .Select(id => id.ToDeploymentEnvironmentIdOrName())
                                               .ToReferenceCollection()
                                           ?? new ReferenceCollection<DeploymentEnvironmentIdOrName>();
                }
            }
            var isIncluded = includedEnvironments.Any(e => e.IdOrNameMatchesEnvironment(queryEnv, envName));
            var isExcluded = excludedEnvironments.Any(e => e.IdOrNameMatchesEnvironment(queryEnv, envName));

            // An empty include list means every environment applies unless it is explicitly
            // excluded. Example: Environments empty, ExcludedEnvironments [Prod]: Prod returns
            // false here and falls through to false at the end; Test returns true here.
            if (includedEnvironments.Count == 0 && !isExcluded)
            {
                return true;
            }

            // With no exclusions, listed environments apply. The final line would give the same
            // result, since isExcluded is false when the exclude list is empty.
            if (excludedEnvironments.Count == 0 && isIncluded)
            {
                return true;
            }

            // Both lists are non-empty, or the environment is in neither list: it applies only if
            // included and not excluded.
            return !isExcluded && isIncluded;
        }

        /// <summary>
        /// Same template rule as environments, but the variable is used whenever ChannelsVariable
        /// is non-null, even when it is empty. The evaluated text is split on commas with empty
        /// entries dropped.
        /// </summary>
        public bool AppliesToChannel(Channel channel, ReadOnlyVariableCollection? variables, BaseTagTesterFactory tagTesterFactory)
        {
            var channels = Channels;

            if (ChannelsVariable != null)
            {
                if (IsFromAnyProcessTemplateStep() || variables.IsFromProjectTemplate())
                {
                    var dict = variables.CreateVariableDictionaryScopedToTemplateContext(Id, tagTesterFactory);
                    channels = dict.Evaluate(ChannelsVariable)
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(id => id.ToChannelIdOrName())
                        .ToReferenceCollection();
                }
            }

            // No channel restriction means the action runs on every channel.
            if (channels.None())
            {
                return true;
            }

            if (channels.Any(channel.IsMatch))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when no tester is given or the resolved tag list is empty; otherwise the
        /// tester decides.
        /// </summary>
        public bool AppliesToTenantTags(ITenantTagTester? tenantTagTester, ReadOnlyVariableCollection? variables, BaseTagTesterFactory tagTesterFactory)
        {
            var tenantTags = TenantTags;

            if (TenantTagsVariable != null)
            {
                if (IsFromAnyProcessTemplateStep() || variables.IsFromProjectTemplate())
                {
                    var dict = variables.CreateVariableDictionaryScopedToTemplateContext(Id, tagTesterFactory);
                    var tenantTagsRaw = dict.Evaluate(TenantTagsVariable);
                    // An evaluation that returns null, or returns the variable's own text
                    // unchanged, is treated as no tags. The action is then unrestricted by tenant.
                    if (tenantTagsRaw is null || tenantTagsRaw == TenantTagsVariable)
                    {
                        tenantTags = [];
                    }
                    else
                    {
                        tenantTags = tenantTagsRaw
                            .Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(id => id.ToTagCanonicalIdOrName())
                            .ToReferenceCollection();
                    }
                }
            }

            // The false argument is passed straight through to AreRulesSatisfied.
            return tenantTagTester == null || !tenantTags.Any() || tenantTagTester.AreRulesSatisfied(tenantTags, false);
        }

        /// <summary>
        /// Also shown by the DebuggerDisplay attribute, together with ActionType.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Builds a copy through public and private setters plus AddRange on the get-only
        /// collections. With assignNewId true, the copy gets a fresh GUID and a null Slug, so it
        /// does not collide with the source. Container is rebuilt field by field with Image
        /// trimmed. Packages and the snapshot are deep-cloned. Inputs and Condition are assigned
        /// as-is, unlike DeepClone, which clones Inputs.
        /// </summary>
        public DeploymentAction Duplicate(bool assignNewId = false)
        {
            var action = new DeploymentAction
            {
                Id = assignNewId ? Guid.NewGuid().ToString() : Id,
                Name = Name,
                Slug = assignNewId ? null : Slug,
                ActionType = ActionType,
                Notes = Notes,
                WorkerPoolIdOrName = WorkerPoolIdOrName,
                WorkerPoolVariable = WorkerPoolVariable,
                IsDisabled = IsDisabled,
                IsRequired = IsRequired,
                Container = new DeploymentActionContainer
                {
                    Image = Container.Image?.Trim(),
                    FeedIdOrName = Container.FeedIdOrName,
                    GitUrl = Container.GitUrl,
                    Dockerfile = Container.Dockerfile
                },
                EnvironmentsVariable = EnvironmentsVariable,
                ExcludedEnvironmentsVariable = ExcludedEnvironmentsVariable,
                TenantTagsVariable = TenantTagsVariable,
                ChannelsVariable = ChannelsVariable,
                Condition = Condition,
                StepPackageVersion = StepPackageVersion,
                Inputs = Inputs,
                CommunityActionTemplateSnapshot = CommunityActionTemplateSnapshot?.DeepClone()!
            };
            // Collections are filled after the initializer because they have no setters. Each
            // starts empty from its field initializer.
            action.Properties.AddRange(Properties);
            action.Environments.AddRange(Environments);
            action.ExcludedEnvironments.AddRange(ExcludedEnvironments);
            action.Channels.AddRange(Channels);
            action.TenantTags.AddRange(TenantTags);
            action.Packages.AddRange(Packages.Select(p => p.DeepClone()));
            action.GitDependencies.AddRange(GitDependencies);
            return action;
        }

        /// <summary>
        /// Matches the supplied value against Id, then Name, using exact Equals. Unlike IsSkipped,
        /// the Name match here does not ignore case.
        /// </summary>
        public bool IsMatch(DeploymentActionIdOrName idOrName)
        {
            if (idOrName is null)
            {
                return false;
            }

            if (idOrName.Value.Equals(Id)) return true;
            if (idOrName.Value.Equals(Name)) return true;

            return false;
        }

        /// <summary>
        /// A null package gives false. Otherwise any package reference matching its
        /// PackageReferenceId counts.
        /// </summary>
        public bool HasPackage(DeploymentActionPackage? deploymentActionPackage)
        {
            return deploymentActionPackage != null && Packages.Any(p => p.IsMatch(deploymentActionPackage.PackageReferenceId));
        }

        /// <summary>
        /// Converts an id-based package reference into one keyed by this action's name.
        /// Deploy-release actions have no package, so the package name is null. A package id that
        /// cannot be found also gives a null package name.
        /// </summary>
        public DeploymentActionPackage ToNamedPackage(DeploymentActionPackage deploymentActionPackage)
        {
            if (this.IsDeployReleaseAction())
                return new DeploymentActionPackage(Name, null);

            var package = GetPackageReferenceWithHealing(deploymentActionPackage.PackageReferenceId);

            return new DeploymentActionPackage(Name, package?.Name);
        }

        /// <summary>
        /// Returns null when there are no packages or no id. It also returns null when
        /// TryGetByIdOrName does not give a success result, so callers must handle a missing
        /// reference.
        /// </summary>
        public PackageReference? GetPackageReferenceWithHealing(PackageReferenceIdOrName? packageReferenceId)
        {
            if (Packages.Any() != true || packageReferenceId is null)
                return null;

            if (Packages.TryGetByIdOrName(packageReferenceId.Value) is ISuccessResult<PackageReference> successResult)
                return successResult.Value;

            return null;
        }

        /// <summary>
        /// Action properties always go in under this action's Id and Name. Step-package actions
        /// also publish Inputs as a string under InputsVariable.
        /// </summary>
        public void ContributeVariables(VariableCollection variables)
        {
            variables.ContributeActionVariables(Id, Name, Properties);

            if (this.IsFromStepPackage())
            {
                variables.Add(InputsVariable, Inputs.ToString());
            }
        }

        /// <summary>
        /// A required action is never skippable. Otherwise it is skippable unless a
        /// ResponsibleTeamIds property exists with non-empty text; an empty string value still
        /// counts as skippable.
        /// </summary>
        public bool CanBeSkipped()
        {
            return !IsRequired && (!Properties.TryGetValue(SpecialVariables.Action.Manual.ResponsibleTeamIds, out var stringValue) || stringValue.Value == "");
        }

        /// <summary>
        /// Both the originating slug and version properties must be present. Only presence is
        /// checked, not their values. This is the check the AppliesTo methods use to enable
        /// variable-driven lists.
        /// </summary>
        public bool IsFromAnyProcessTemplateStep()
        {
            return Properties.ContainsKey(SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateSlug)
                   && Properties.ContainsKey(SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateVersion);
        }

        /// <summary>
        /// Exact string comparison of the ConsumingActionName property against the given step name.
        /// A missing property gives false.
        /// </summary>
        public bool IsFromProcessTemplateStep(string processTemplateStepName)
        {
            return Properties.TryGetValue(SpecialVariables.Action.ProcessTemplate.ConsumingActionName, out var propertyValue) && propertyValue.Value == processTemplateStepName;
        }

#nullable disable
        /// <summary>
        /// Copy constructor used by DeepClone. The reference collections are copied into new
        /// collections with spread syntax. Container, Packages, GitDependencies, Properties, Inputs
        /// and the snapshot are deep-cloned. Nullable checks are off because these null guards also
        /// run on instances whose members may be null.
        /// </summary>
        protected DeploymentAction(DeploymentAction source)
        {
            Id = source.Id;
            Name = source.Name;
            Slug = source.Slug;
            ActionType = source.ActionType;
            Notes = source.Notes;
            WorkerPoolIdOrName = source.WorkerPoolIdOrName;
            WorkerPoolVariable = source.WorkerPoolVariable;
            Container = source.Container?.DeepClone();
            IsDisabled = source.IsDisabled;
            IsRequired = source.IsRequired;
            // Get-only auto-properties can be assigned in a constructor, and this assignment
            // replaces the initializer's empty collection.
            Environments = source.Environments != null ? [.. source.Environments] : null;
            EnvironmentsVariable = source.EnvironmentsVariable;
            ExcludedEnvironments = source.ExcludedEnvironments != null ? [.. source.ExcludedEnvironments] : null;
            ExcludedEnvironmentsVariable = source.ExcludedEnvironmentsVariable;
            Channels = source.Channels != null ? [.. source.Channels] : null;
            ChannelsVariable = source.ChannelsVariable;
            TenantTags = source.TenantTags != null ? [.. source.TenantTags] : null;
            TenantTagsVariable = source.TenantTagsVariable;
            Packages = source.Packages?.DeepClone();
            GitDependencies = source.GitDependencies?.DeepClone();
            Condition = source.Condition;
            Properties = source.Properties?.DeepClone();
            StepPackageVersion = source.StepPackageVersion;
            Inputs = source.Inputs?.DeepClone();
            CommunityActionTemplateSnapshot = source.CommunityActionTemplateSnapshot?.DeepClone();
        }
#nullable restore

        /// <summary>
        /// Virtual so a derived type can return its own copy. It goes through the copy constructor
        /// rather than Duplicate, so the Id and Slug are always kept.
        /// </summary>
        public virtual DeploymentAction DeepClone()
        {
            return new DeploymentAction(this);
        }

        /// <summary>
        /// Compares every stored member in the same order as the copy constructor, returning false
        /// at the first difference. A new stored member must be added here, in GetHashCode, in the
        /// copy constructor and in Duplicate.
        /// </summary>
        public virtual bool Equals(DeploymentAction? other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;


            if (Id != other.Id)
                return false;

            if (Name != other.Name)
                return false;

            if (Slug != other.Slug)
                return false;

            if (ActionType != other.ActionType)
                return false;

            if (Notes != other.Notes)
                return false;

            if (WorkerPoolIdOrName != other.WorkerPoolIdOrName)
                return false;

            if (WorkerPoolVariable != other.WorkerPoolVariable)
                return false;

            if (!object.Equals(Container, other.Container))
                return false;

            if (IsDisabled != other.IsDisabled)
                return false;

            if (IsRequired != other.IsRequired)
                return false;

            // The four reference collections are compared with EquatableHelpers.ReadOnlySetsEqual
            // rather than object.Equals.
            if (!EquatableHelpers.ReadOnlySetsEqual(Environments, other.Environments))
                return false;

            if (EnvironmentsVariable != other.EnvironmentsVariable)
                return false;

            if (!EquatableHelpers.ReadOnlySetsEqual(ExcludedEnvironments, other.ExcludedEnvironments))
                return false;

            if (ExcludedEnvironmentsVariable != other.ExcludedEnvironmentsVariable)
                return false;

            if (!EquatableHelpers.ReadOnlySetsEqual(Channels, other.Channels))
                return false;

            if (ChannelsVariable != other.ChannelsVariable)
                return false;

            if (!EquatableHelpers.ReadOnlySetsEqual(TenantTags, other.TenantTags))
                return false;

            if (TenantTagsVariable != other.TenantTagsVariable)
                return false;

            // The package, Git, properties, inputs and snapshot members rely on their own Equals
            // overrides through object.Equals, which also treats two nulls as equal.
            if (!object.Equals(Packages, other.Packages))
                return false;

            if (!object.Equals(GitDependencies, other.GitDependencies))
                return false;

            if (Condition != other.Condition)
                return false;

            if (!object.Equals(Properties, other.Properties))
                return false;

            if (StepPackageVersion != other.StepPackageVersion)
                return false;

            if (!object.Equals(Inputs, other.Inputs))
                return false;

            if (!object.Equals(CommunityActionTemplateSnapshot, other.CommunityActionTemplateSnapshot))
                return false;

            return true;
        }

        /// <summary>
        /// Anything that is not a DeploymentAction becomes null through the as cast and so compares
        /// unequal.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return Equals(obj as DeploymentAction);
        }

        /// <summary>
        /// Null members and null collection items are skipped rather than hashed. Collection items
        /// are added in enumeration order. The bool flags and Condition are always added.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = new System.HashCode();
            if (Id != null) hashCode.Add(Id);
            if (Name != null) hashCode.Add(Name);
            if (Slug != null) hashCode.Add(Slug);
            if (ActionType != null) hashCode.Add(ActionType);
            if (Notes != null) hashCode.Add(Notes);
            if (WorkerPoolIdOrName != null) hashCode.Add(WorkerPoolIdOrName);
            if (WorkerPoolVariable != null) hashCode.Add(WorkerPoolVariable);
            if (Container != null) hashCode.Add(Container);
            hashCode.Add(IsDisabled);
            hashCode.Add(IsRequired);
            if (Environments != null)
            {
                foreach (var item in Environments)
                {
                    if (item != null)
                    {
                        hashCode.Add(item);
                    }
                }
            }
            if (EnvironmentsVariable != null) hashCode.Add(EnvironmentsVariable);
            if (ExcludedEnvironments != null)
            {
                foreach (var item in ExcludedEnvironments)
                {
                    if (item != null)
                    {
                        hashCode.Add(item);
                    }
                }
            }
            if (ExcludedEnvironmentsVariable != null) hashCode.Add(ExcludedEnvironmentsVariable);
            if (Channels != null)
            {
                foreach (var item in Channels)
                {
                    if (item != null)
                    {
                        hashCode.Add(item);
                    }
                }
            }
            if (ChannelsVariable != null) hashCode.Add(ChannelsVariable);
            if (TenantTags != null)
            {
                foreach (var item in TenantTags)
                {
                    if (item != null)
                    {
                        hashCode.Add(item);
                    }
                }
            }
            if (TenantTagsVariable != null) hashCode.Add(TenantTagsVariable);
            if (Packages != null) hashCode.Add(Packages);
            if (GitDependencies != null) hashCode.Add(GitDependencies);
            hashCode.Add(Condition);
            if (Properties != null) hashCode.Add(Properties);
            if (StepPackageVersion != null) hashCode.Add(StepPackageVersion);
            if (Inputs != null) hashCode.Add(Inputs);
            if (CommunityActionTemplateSnapshot != null) hashCode.Add(CommunityActionTemplateSnapshot);
            return hashCode.ToHashCode();
        }
    }
}
