/*
 * Models a project channel and the rules that limit what a release on it may use. Identity, slug,
 * project, lifecycle and type are mapped properties. Description, the default flag and the four
 * rule lists live in a nested JsonColumn that is persisted as a single JSON value. The Change*
 * methods check their input and throw DomainException before any state is replaced, so a failed
 * call leaves the channel as it was. The Satisfies*, AppliesToTenant and IsMatch methods answer
 * whether a package version, Git ref, tenant or lookup key fits the channel. For the tenant and
 * Git reference rules, an empty rule list places no restriction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using Octopus.Core.Model.Tenants;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Ocl.Converters;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using Octopus.TinyTypes;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Channels;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages.Ranges;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.Validation;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Versioning;

namespace Octopus.Core.Model.Projects
{
    [UniqueConstraint("ChannelUniqueNamePerProjectPerSpace", "A channel with this name already exists for this project. Please choose a different name.", nameof(Name), nameof(ProjectId), nameof(SpaceId))]
    [UniqueConstraint("ChannelSlugUnique", "A channel with this slug already exists. Please choose a different slug.", nameof(SpaceId), nameof(ProjectId), nameof(Slug))]
    [Table("Channel")]
    public partial class Channel : Aggregate, ICanChangeSlug, ICanChangeSpace, IHaveProject, IContributeVariables, ICanBeFullTableCached, IDocument
    {
        /// <summary>
        /// EF Core binds the private Json property through this string, so it must stay equal to
        /// that property's name.
        /// </summary>
        public const string JsonPropertyName = "Json";

        /// <summary>
        /// Replace makes Json.NET assign a new collection on deserialization instead of appending
        /// to the default empty one.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public ReferenceCollection<CalvaDor.MessageContracts.Features.TagSets.TagCanonicalIdOrName> TenantTags { get; private set; } = [];

        /// <summary>
        /// Holds the values behind every [NotMapped] property below. ChannelEntityTypeConfiguration
        /// converts the whole object to and from one column.
        /// </summary>
        JsonColumn Json { get; init; } = new();

        /// <summary>
        /// A single instance shared by all channels, used only for the range and pre-release tag
        /// checks in SatisfiesVersionRules.
        /// </summary>
        private static readonly IVersionRuleSpecification VersionRuleSpecificationStrategy = new VersionRuleSpecificationStrategy();

        /// <summary>
        /// Json.NET builds instances through this constructor and then fills the private setters.
        /// </summary>
        [JsonConstructor]
        protected Channel()
        {
        }

        public Channel(SpaceId spaceId,
            ChannelId id,
            string slug,
            string name,
            string? description = null,
            bool isDefault = false,
            LifecycleIdOrName? lifecycleIdOrName = null,
            ChannelType type = ChannelType.Lifecycle)
        {
            SpaceId = spaceId;
            // Only the raw string of the typed id is kept. IsMatch and ContributeVariables work
            // with this string.
            Id = id.Value;

            // Slug is still null at this point, so any non-null slug passes through
            // Ensure.SlugIsValid.
            ChangeSlug(slug);
            Name = name;
            Description = description;
            IsDefault = isDefault;
            LifecycleId = lifecycleIdOrName;
            Type = type;
        }

        public SpaceId SpaceId { get; private set; } = null!;
        public string Id { get; private set; } = null!;
        public string Name { get; private set; } = null!;
        public ChannelType Type { get; private set; }
        public string? EphemeralEnvironmentNameTemplate { get; private set; }
        public bool? AutomaticEphemeralEnvironmentDeployments { get; private set; }

        public void AutomaticallyDeployToEphemeralEnvironments(string? nameTemplate)
        {
            // Both checks run before any assignment, so a rejected call keeps the previous flag
            // and template.
            if (Type != ChannelType.EphemeralEnvironment)
            {
                throw new DomainException("Automatic deployments cannot be enabled for a channel using a lifecycle");
            }
            // A template that is null, empty or whitespace only, such as "  ", is rejected.
            if (string.IsNullOrWhiteSpace(nameTemplate))
            {
                throw new DomainException("An ephemeral environment name template must be supplied when creating an ephemeral environment channel with automatic deployments.");
            }
            AutomaticEphemeralEnvironmentDeployments = true;
            EphemeralEnvironmentNameTemplate = nameTemplate;
        }

        public void DoNotAutomaticallyDeployToEphemeralEnvironments()
        {
            if (Type != ChannelType.EphemeralEnvironment)
            {
                throw new DomainException("Cannot set automatic deployments on a non-ephemeral channel");
            }
            // False records an explicit opt-out, which differs from the null a newly constructed
            // channel starts with.
            AutomaticEphemeralEnvironmentDeployments = false;
            EphemeralEnvironmentNameTemplate = null;
        }

        /// <summary>
        /// Description, IsDefault and the rule lists have no columns of their own. Reads and writes
        /// go through the Json object.
        /// </summary>
        [NotMapped]
        public string Description
        {
            get => Json.Description;
            private set => Json.Description = value;
        }

        public string Slug { get; private set; } = null!;

        [AuditRelated]
        public ProjectId ProjectId { get; set; } = null!;

        /// <summary>
        /// Computed on each read from ProjectId and never serialized.
        /// </summary>
        [JsonIgnore]
        public ProjectPath ProjectPath => ProjectId.ToProjectPath();

        [OclName("lifecycle")]
        public LifecycleIdOrName LifecycleId { get; private set; } = null!;

        [NotMapped]
        public bool IsDefault
        {
            get => Json.IsDefault;
            private set => Json.IsDefault = value;
        }

        /// <summary>
        /// Replace makes deserialized rules overwrite the JsonColumn's default list rather than
        /// merge into it.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        [NotMapped]
        public List<ChannelVersionRule> Rules
        {
            get => Json.Rules;
            private set => Json.Rules = value;
        }

        [NotMapped]
        public List<GitRefRulePattern> GitReferenceRules
        {
            get => Json.GitReferenceRules;
            private set => Json.GitReferenceRules = value;
        }

        [NotMapped]
        public List<ChannelGitResourceRule> GitResourceRules
        {
            get => Json.GitResourceRules;
            private set => Json.GitResourceRules = value;
        }

        [NotMapped]
        public List<ChannelCustomFieldDefinition> CustomFieldDefinitions
        {
            get => Json.CustomFieldDefinitions;
            private set => Json.CustomFieldDefinitions = value;
        }

        /// <summary>
        /// The new space id is assigned without any check.
        /// </summary>
        public void ChangeSpaceId(SpaceId spaceId) => SpaceId = spaceId;

        [MemberNotNull(nameof(Slug))]
        public void ChangeSlug(string slug)
        {
            // An unchanged slug returns early without being validated again.
            if (Slug == slug)
            {
                return;
            }

            Ensure.SlugIsValid(slug);
            Slug = slug;
        }

        /// <summary>
        /// Uses the constructor defaults, so the lifecycle is null and the type is Lifecycle. The
        /// slug is "default", the name is "Default" and the default flag is set.
        /// </summary>
        public static Channel DefaultChannel(SpaceId spaceId, ProjectId projectId, ChannelId id)
        {
            return new Channel(spaceId, id, "default", "Default", isDefault: true)
            {
                ProjectId = projectId
            };
        }

        public bool SatisfiesVersionRules(DeploymentActionPackage packageReference, IVersion packageVersion)
        {
            // Only rules whose package list contains this package reference are considered. The
            // version passes when none of those rules rejects it by range or by pre-release tag. A
            // package that no rule references therefore passes, and one failing rule out of two
            // matching rules gives false.
            return Rules
                .Where(rule => rule.DeploymentActionPackages.Any(x => x.Equals(packageReference)))
                .Where(rule => !VersionRuleSpecificationStrategy.SatisfiesVersionRange(packageVersion, rule.VersionRange) ||
                               !VersionRuleSpecificationStrategy.SatisfiesPreReleaseTag(packageVersion, rule.Tag)).None();
        }

        public bool SatisfiesGitReferenceRules(GitRef gitRef)
        {
            // With no patterns every ref is accepted. Otherwise at least one pattern must match.
            return GitReferenceRules.Count == 0 ||
                   GitReferenceRules.Any(r => GitRefRuleMatcher.Matches(r, gitRef));
        }

        public void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.Release.Channel.Id, Id);
            variables.Add(SpecialVariables.Release.Channel.Name, Name);
        }

        public Channel Duplicate(ChannelId id)
        {
            // The slug goes through ChangeSlug again in the constructor. The rule lists are cloned
            // item by item, so edits to the copy leave the source lists untouched.
            var newChannel = new Channel(SpaceId, id, Slug, Name, Description, IsDefault, LifecycleId)
            {
                Rules = new List<ChannelVersionRule>(Rules.Select(r => r.DeepClone()).ToList()),
                GitReferenceRules = new List<GitRefRulePattern>(GitReferenceRules.Select(r => new GitRefRulePattern(r.Value)).ToList()),
                GitResourceRules = new List<ChannelGitResourceRule>(GitResourceRules.Select(r => r.DeepClone()).ToList()),
                Type = Type,
                EphemeralEnvironmentNameTemplate = EphemeralEnvironmentNameTemplate
            };
            return newChannel;
        }

        /// <summary>
        /// With no tenant tag rules the channel applies to every tenant.
        /// </summary>
        public bool AppliesToTenant(ITenantTagTester tenantTagTester)
            => tenantTagTester.AreRulesSatisfied(TenantTags, matchWhenNoRulesExist: true);

        public bool IsMatch(ChannelIdOrName idOrName)
        {
            // A null key never matches.
            if (idOrName == null)
            {
                return false;
            }

            // The key is compared with the id first and then with the name, both ignoring case.
            // For example, "DEFAULT" matches a channel named "Default".
            if (Octopus.Core.Extensions.StringExtensionMethods.EqualsIgnoreCase(idOrName.Value, Id))
            {
                return true;
            }

            if (Octopus.Core.Extensions.StringExtensionMethods.EqualsIgnoreCase(idOrName.Value, Name))
            {
                return true;
            }

            return false;
        }

        public async Task Validate(IDocumentValidator<Channel> validator, CancellationToken cancellationToken)
        {
            // All errors from the validator are gathered into one DomainValidationException. When
            // there are no errors the method returns normally.
            var errors = (await validator.ValidateAsync(this, cancellationToken)).Errors;

            if (errors.Any())
            {
                throw new DomainValidationException(new FluentValidation.Results.ValidationResult(errors));
            }
        }

        public void ChangeName(string name)
        {
            // The name is trimmed before comparing, so " Default " against "Default" counts as no
            // change and raises no event.
            var trimmedName = name.Trim();
            if (Name == trimmedName)
            {
                return;
            }

            Name = trimmedName;
            // The event needs a channel id, so it is raised only when Id has been set.
            if (Id is not null)
            {
                DomainEvents.Raise(new ChannelNameChangedDomainEvent(Id.ToChannelId()));
            }
        }

        public void ChangeIsDefault(bool isDefault) => IsDefault = isDefault;

        public void ChangeRules(IEnumerable<ChannelVersionRule> rules)
        {
            // The existing list is changed in place rather than swapped. This overload does not
            // check the rules against a deployment process.
            Rules.Clear();
            Rules.AddRange(rules);
        }

        public void ChangeRules(IEnumerable<ChannelVersionRule> rules, DeploymentProcess deploymentProcess)
        {
            // Validation runs first, so on failure the current rules stay as they are.
            ValidateRulesAgainstDeploymentProcess(rules, deploymentProcess);
            ChangeRules(rules);
        }

        private void ValidateRulesAgainstDeploymentProcess(IEnumerable<ChannelVersionRule> rules, DeploymentProcess deploymentProcess)
        {
            // Every package step id is looked up by id or name. All ids that do not resolve are
            // collected before reporting, so one exception lists all of them.
            var actions = deploymentProcess.GetAllResolvedActions();
            var missingStepNames = new List<string>();
            foreach (var rule in rules)
            {
                foreach (var pkg in rule.DeploymentActionPackages)
                {
                    if (actions.GetOrNullByIdOrName(pkg.DeploymentActionId) is null)
                    {
                        missingStepNames.Add(pkg.DeploymentActionId.Value);
                    }
                }
            }

            if (missingStepNames.Any())
            {
                // Two rules that point at the same missing step "web" give one distinct name and
                // the singular message. Two different missing steps give the list form.
                var distinctNames = missingStepNames.Distinct().ToList();
                var message = distinctNames.Count == 1
                    ? $"Channel version rule references step '{distinctNames.First()}' which does not exist in the deployment process."
                    : $"Channel version rules reference steps that do not exist in the deployment process: {string.Join(", ", distinctNames.Select(a => $"'{a}'"))}.";
                throw new DomainException(message);
            }
        }

        /// <summary>
        /// The caller's list is stored by reference and is not checked.
        /// </summary>
        public void ChangeGitReferenceRules(List<GitRefRulePattern> gitReferenceRules) => GitReferenceRules = gitReferenceRules;

        public void ChangeGitResourceRules(List<ChannelGitResourceRule> gitResourceRules)
        {
            // The checks run in order and the first failure throws. An empty list passes all
            // three.
            if (gitResourceRules.Any(rule => rule.GitDependencies.Count == 0))
            {
                throw new DomainException("Git resource rules must specify a Git resource step");
            }
            if (gitResourceRules.Any(rule => rule.Rules.Count == 0))
            {
                throw new DomainException("Git resource rules must have at least one reference pattern defined");
            }

            // A dependency is keyed as step slug plus dependency name. Two rules that both include
            // step "deploy" with dependency "repo" produce the key "deploy/repo" twice and are
            // rejected.
            if (gitResourceRules.SelectMany(rule => rule.GitDependencies)
                .GroupBy(gd => $"{gd.DeploymentActionSlug}/{gd.GitDependencyName}")
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList()
                .Any())
            {
                throw new DomainException("Git resource steps can only be used once across Git resource rules");
            }

            // The list is stored by reference only after all checks pass.
            GitResourceRules = gitResourceRules;
        }

        public void ChangeCustomFieldDefinitions(List<ChannelCustomFieldDefinition> customFieldDefinitions)
        {
            // Eleven or more definitions are rejected before the duplicate check runs.
            if (customFieldDefinitions.Count > 10)
            {
                throw new DomainException("A maximum of 10 custom fields can be defined on a channel.");
            }

            // Names are grouped ignoring case, so "Env" and "env" are duplicates. The message
            // shows the spelling that appears first in the list.
            var duplicateNames = customFieldDefinitions
                .Select(f => f.FieldName)
                .ToList()
                .GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            if (duplicateNames.Any())
            {
                throw new DomainException($"Custom field names must be unique. Duplicates: {string.Join(", ", duplicateNames)}");
            }

            CustomFieldDefinitions = customFieldDefinitions;
        }

        /// <summary>
        /// The description is trimmed and checked against a limit of 10240 by the extension method
        /// before it is stored.
        /// </summary>
        public void ChangeDescription(string? description) => Description = description.TrimAndVerifyLengthLessThan(10240);
        public void ChangeLifecycleId(LifecycleIdOrName lifecycleIdOrName) => LifecycleId = lifecycleIdOrName;

        [GenerateIDeepCloneable]
        internal partial class JsonColumn : IDeepCloneable<JsonColumn>
        {
            /// <summary>
            /// Partial with [GenerateIDeepCloneable] so that the DeepClone required by
            /// IDeepCloneable can be supplied for this type.
            /// </summary>
            public string? Description { get; set; }
            public bool IsDefault { get; set; }

            /// <summary>
            /// The empty list defaults mean the Channel wrapper properties return usable lists on a
            /// newly built channel.
            /// </summary>
            public List<ChannelVersionRule> Rules { get; set; } = [];

            public List<GitRefRulePattern> GitReferenceRules { get; set; } = [];

            public List<ChannelGitResourceRule> GitResourceRules { get; set; } = [];

            public List<ChannelCustomFieldDefinition> CustomFieldDefinitions { get; set; } = [];
        }
    }
}
