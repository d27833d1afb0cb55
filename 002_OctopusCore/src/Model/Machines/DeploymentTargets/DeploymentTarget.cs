/*
 * DeploymentTarget is a machine in a space that can receive deployments. It keeps roles,
 * environment ids, tenant ids and tenant tags in reference collections and target tags in a set,
 * while the dynamic and script-created flags, the tenant participation mode and project ids live
 * in a separate JSON column object reached through Json. The full constructor requires at least
 * one role and one environment. Change* methods mutate this state. The AppliesTo* methods decide
 * whether the target matches a deployment's roles and tenants, with tenant matching handed to
 * TenantedDeployment using the effective participation mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Autofac;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.TargetTags;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Core.StepPackages;
using Octopus.Core.Validation;
using Octopus.Data.Model.Cloning;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ServiceMessages;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables;
using Octopus.Variables.Special;
using Serilog;

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    /// <summary>
    /// Name and slug are each unique only within a space, so the same name may appear in two
    /// different spaces.
    /// </summary>
    [UniqueConstraint(
        "MachineNameUniquePerSpace",
        "A deployment target with this name already exists. Please choose a different name. To add the same target to multiple environments, edit the machine details and select additional environments.",
        nameof(Name), nameof(SpaceId))]
    [UniqueConstraint(
        "MachineSlugUnique",
        "A deployment target with this slug already exists. Please choose a different slug.",
        nameof(Slug), nameof(SpaceId))]
    [Table("Machine")]
    public class DeploymentTarget : Machine, ICanBeFullTableCached
    {
        /// <summary>
        /// Backs the Json property; the entity configuration maps the "Json" property through this
        /// field by its name, so renaming it breaks persistence.
        /// </summary>
        private readonly DeploymentTargetJsonColumn qso = new DeploymentTargetJsonColumn();
        /// <summary>
        /// Backs Roles; the configuration reads and writes this field directly (field access mode),
        /// which is why ChangeRoles can assign it without going through the property.
        /// </summary>
        private ReferenceCollection roles = new ReferenceCollection();

        /// <summary>
        /// Persisted as owned rows keyed by machine id and tag id rather than as a column.
        /// ChangeTags casts this to HashSet&lt;TargetTag&gt;, so it must keep holding a HashSet;
        /// the initializer supplies one.
        /// </summary>
        [ExcludeFromAuditDiff]
        [AuditableProperty(Ignore = true)]
        [ExportableProperty(Ignore = true)]
        public IReadOnlySet<TargetTag> Tags { get; private set; } = new HashSet<TargetTag>();

        [AuditRelatedCollection]
        public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; private set; } = new ReferenceCollection<DeploymentEnvironmentId>();

        [AuditRelatedCollection]
        public ReferenceCollection<TenantId> TenantIds { get; private set; } = new ReferenceCollection<TenantId>();

        /// <summary>
        /// A non-empty TenantTags or TenantIds makes the default participation Tenanted when no
        /// mode has been stored.
        /// </summary>
        public ReferenceCollection TenantTags { get; private set; } = new ReferenceCollection();

        /// <summary>
        /// Used for deserialization. It takes the id as a raw string and leaves every collection at
        /// its initializer.
        /// </summary>
        [JsonConstructor]
        protected DeploymentTarget(
            SpaceId spaceId,
            string id,
            string name,
            string slug) : base(spaceId, id, name, slug)
        {
        }

        /// <summary>
        /// This overload applies no role or environment rule, so a target built this way may have
        /// none of either.
        /// </summary>
        public DeploymentTarget(
            SpaceId spaceId,
            MachineId id,
            string name,
            string slug,
            Endpoint endpoint,
            bool isDisabled = false,
            bool skipInitialHealthCheck = false) : base(spaceId, id.Value, name, slug, endpoint, isDisabled, skipInitialHealthCheck)
        {
        }

        /// <summary>
        /// All fields are assigned before the checks run, so the role check reports first when both
        /// roles and environments are empty.
        /// </summary>
        public DeploymentTarget(
            SpaceId spaceId,
            MachineId id,
            string name,
            string slug,
            Endpoint endpoint,
            bool isDisabled,
            TenantedDeploymentMode tenantedDeploymentParticipation,
            IEnumerable<string> tenantTags,
            IEnumerable<string> roles,
            IEnumerable<DeploymentEnvironmentBase> environments,
            bool skipInitialHealthCheck = false) : this(spaceId, id, name, slug, endpoint, isDisabled, skipInitialHealthCheck)
        {
            TenantedDeploymentParticipation = tenantedDeploymentParticipation;
            TenantTags = new ReferenceCollection(tenantTags);
            Roles = new ReferenceCollection(roles);
            // Only the environment ids are kept; the environment objects themselves are not
            // stored.
            EnvironmentIds = new ReferenceCollection<DeploymentEnvironmentId>(environments.Select(e => e.Id.ToDeploymentEnvironmentId()));

            // Example: roles ["web"] with an empty environment list passes this check and then
            // fails the next one.
            if (!Roles.Any())
            {
                throw new DomainException("Please select or add at least one target tag (e.g. cluster, web, database, ...) for this deployment target.");
            }
            if (!EnvironmentIds.Any())
            {
                throw new DomainException("Please select at least one environment for this deployment target.");
            }
        }

        /// <summary>
        /// Supplies the typed column instance, so the property wrappers below read and write qso.
        /// </summary>
        protected override DeploymentTargetJsonColumn Json => qso;

        public ReferenceCollection Roles
        {
            get => roles;
            private set => roles = value;
        }

        /// <summary>
        /// Not mapped as its own column because the value is stored inside the JSON column.
        /// </summary>
        [NotMapped]
        public bool IsDynamic
        {
            get => Json.IsDynamic;
            private set => Json.IsDynamic = value;
        }

        [NotMapped]
        public bool IsCreatedByScript
        {
            get => Json.IsCreatedByScript;
            private set => Json.IsCreatedByScript = value;
        }

        [NotMapped]
        public TenantedDeploymentMode TenantedDeploymentParticipation
        {
            // A stored mode always wins. Otherwise, with TenantIds empty and TenantTags
            // ["region/east"], the result is Tenanted, and with both empty it is Untenanted.
            get => Json.TenantedDeploymentParticipation ?? (TenantIds.Any() || TenantTags.Any() ? TenantedDeploymentMode.Tenanted : TenantedDeploymentMode.Untenanted);
            private set => Json.TenantedDeploymentParticipation = value;
        }

        /// <summary>
        /// Returns the collection owned by the JSON column, so ChangeProjectIds edits that same
        /// instance in place.
        /// </summary>
        [AuditRelatedCollection]
        [NotMapped]
        public ReferenceCollection<ProjectId> ProjectIds => Json.ProjectIds;

        /// <summary>
        /// Recomputed on every read. The empty private setter discards any value assigned to it.
        /// For endpoints that get a random GUID, each read returns a different value.
        /// </summary>
        [JsonIgnore]
        public string LicenseHash
        {
            get => DeploymentTargetMap.CalculateLicenseHash(this);
            private set { }
        }

        public void ChangeMachinePolicy(MachinePolicy machinePolicy)
        {
            MachinePolicyId = machinePolicy.Id;
        }

        /// <summary>
        /// Appends to the existing TenantIds, unlike ChangeTenantIds, which replaces the whole
        /// collection.
        /// </summary>
        public void ChangeTenants(IEnumerable<Tenant> tenants)
        {
            TenantIds.AddRange(tenants.Select(t => t.Id.ToTenantId()));
        }

        public void ChangeIsDynamic(bool isDynamic)
        {
            IsDynamic = isDynamic;
        }

        public void ChangeIsCreatedByScript(bool isCreatedByScript)
        {
            IsCreatedByScript = isCreatedByScript;
        }

        public void ChangeTenantIds(IEnumerable<TenantId> tenantIds)
        {
            TenantIds = new ReferenceCollection<TenantId>(tenantIds);
        }

        public void ChangeTenantTags(IEnumerable<string> tenantIds)
        {
            TenantTags = new ReferenceCollection(tenantIds);
        }

        public void ChangeTenantedDeploymentParticipation(TenantedDeploymentMode mode)
        {
            TenantedDeploymentParticipation = mode;
        }

        /// <summary>
        /// Replaces the contents of the existing collection instance, whereas ChangeTenantIds and
        /// ChangeTenantTags swap in new instances.
        /// </summary>
        public void ChangeEnvironmentIds(IReadOnlyList<DeploymentEnvironmentId> environmentIds)
        {
            EnvironmentIds.ReplaceAll(environmentIds);
        }

        /// <summary>
        /// The constructor's at-least-one-role rule is not applied here; an empty list is stored as
        /// given.
        /// </summary>
        public void ChangeRoles(IReadOnlyList<string> newRoles)
        {
            roles = new ReferenceCollection(newRoles);
        }

        public void ChangeProjectIds(IReadOnlyList<ProjectId> projectIds)
        {
            ProjectIds.ReplaceAll(projectIds);
        }

        /// <summary>
        /// Clears and refills the same set instance rather than assigning a new one. Entries that
        /// are equal under the set's equality collapse into one.
        /// </summary>
        public void ChangeTags(TargetTag[] newTags)
        {
            var tags = (HashSet<TargetTag>)Tags;
            tags.Clear();
            foreach (var t in newTags)
            {
                tags.Add(t);
            }
        }

        /// <summary>
        /// Deferred: the ids are read from Tags whenever the result is enumerated.
        /// </summary>
        public IEnumerable<string> GetTagIds()
        {
            return Tags.Select(t => t.TagId);
        }

        public string OwnerEntityName => nameof(DeploymentTarget);

        public override void ContributeVariables(VariableCollection variables)
        {
            base.ContributeVariables(variables);

            // Roles are joined with commas, so roles web and db give "web,db".
            variables.Add(SpecialVariables.Machine.Roles, string.Join(",", Roles), isSensitive: false);
        }

        /// <summary>
        /// Both tests must pass, and &amp;&amp; skips the tenant check when no role overlaps. The
        /// tenants array goes through NotNullAndLog before the tenant test.
        /// </summary>
        public bool AppliesToScenario(ReferenceCollection roles, Tenant[]? tenants, TagTesterFactory tagTesterFactory)
        {
            return AppliesToRoles(roles) && AppliesToTenant(tenants.NotNullAndLog(), tagTesterFactory);
        }

        public bool AppliesToRoles(ReferenceCollection roles)
        {
            // True when at least one role is shared, e.g. target roles {web, db} against {db}
            // matches.
            return Roles.Overlaps(roles);
        }

        public bool AppliesToTenant(Tenant[] tenants, BaseTagTesterFactory tagTesterFactory)
        {
            // Converts each tenant to its TenantTags form and uses the overload below.
            return AppliesToTenant(tenants.Select(t => t.Map()).ToArray(), tagTesterFactory);
        }

        /// <summary>
        /// A null array or factory throws ArgumentNullException, and any null element throws
        /// ArgumentException, all before any matching is done.
        /// </summary>
        public bool AppliesToTenant(TenantTags[] tenants, BaseTagTesterFactory tagTesterFactory)
        {
            if (tenants == null)
            {
                throw new ArgumentNullException(nameof(tenants));
            }
            if (tagTesterFactory == null)
            {
                throw new ArgumentNullException(nameof(tagTesterFactory));
            }
            if (tenants.Any(t => t == null))
            {
                throw new ArgumentException("Elements may not be null", nameof(tenants));
            }
            // Passes the effective participation mode, so a target with no stored mode still
            // counts as tenanted when it has tenant ids or tags.
            return TenantedDeployment.AppliesToTenants(TenantTags, TenantIds, tenants, TenantedDeploymentParticipation, tagTesterFactory);
        }

        /// <summary>
        /// Untenanted and TenantedOrUntenanted return true; Tenanted, and any other value, return
        /// false.
        /// </summary>
        public bool AppliesToUntenanted()
        {
            return TenantedDeploymentParticipation switch
            {
                TenantedDeploymentMode.Untenanted or TenantedDeploymentMode.TenantedOrUntenanted => true,
                _ => false
            };
        }
    }
}
