/*
 * Represents a parent-type environment whose editable settings live in a nested JsonColumn object;
 * each [NotMapped] override reads and writes through Json rather than its own field. The type is
 * fixed to Parent, and dynamic infrastructure is always allowed, with setters that discard input.
 * The lifecycle id can be assigned once through ChangeLifecycle, while the import path overwrites
 * it unconditionally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Environments
{
    [DisplayName("Parent Environment")]
    public partial class ParentDeploymentEnvironment : DeploymentEnvironmentBase, IAuditable<ParentDeploymentEnvironmentAudit>
    {
        /// <summary>
        /// Backs the Json-based overrides below. In C#, property initialisers run before the base
        /// constructor, so these overrides work even if the base constructor assigns them.
        /// </summary>
        ParentDeploymentEnvironment.JsonColumn Json { get; set; } = new JsonColumn();

        [JsonConstructor]
        protected ParentDeploymentEnvironment()
        {
        }

        public ParentDeploymentEnvironment(SpaceId spaceId, DeploymentEnvironmentId id, string name, string slug, string? description = null)
            : base(spaceId, id, name, slug, description)
        {

        }

        /// <summary>
        /// The empty setter discards any assignment, so the type always reads Parent.
        /// </summary>
        public override DeploymentEnvironmentType Type { get => DeploymentEnvironmentType.Parent; protected set { } }

        [NotMapped]
        public override string? Description { get => Json.Description; protected set => Json.Description = value; }

        [NotMapped]
        public override bool UseGuidedFailure { get => Json.UseGuidedFailure; protected set => Json.UseGuidedFailure = value; }

        /// <summary>
        /// Always true; assignments are discarded and this class offers no method to change it.
        /// </summary>
        [NotMapped]
        public override bool AllowDynamicInfrastructure { get => true; protected set {} }

        [NotMapped]
        [AuditableProperty(ConverterType = typeof(ExtensionSettingsValuesAuditExportConverter))]
        [ExportableProperty(ConverterType = typeof(ExtensionSettingsValuesAuditExportConverter))]
        public override IReadOnlyList<ExtensionSettingsValues> ExtensionSettings
        {
            get => Json.ExtensionSettings;
            // ToList copies the incoming sequence, so the stored list is independent of the
            // caller's collection. A null value throws here.
            protected set => Json.ExtensionSettings = value.ToList();
        }

        [NotMapped]
        public AutomaticDeprovisioningRule? AutomaticDeprovisioningRule
        {
            get => Json.AutomaticDeprovisioningRule;
            protected set => Json.AutomaticDeprovisioningRule = value;
        }

        [NotMapped]
        public LifecycleId? LifecycleId
        {
            get => Json.LifecycleId;
            protected set => Json.LifecycleId = value;
        }

        public ParentDeploymentEnvironmentAudit Audit()
        {
            return new ParentDeploymentEnvironmentAudit(this);
        }

        public void ChangeGuidedFailure(bool useGuidedFailure)
        {
            UseGuidedFailure = useGuidedFailure;
        }

        public void ChangeAutomaticDeprovisioningRule(AutomaticDeprovisioningRule? automaticDeprovisioningRule)
        {
            AutomaticDeprovisioningRule = automaticDeprovisioningRule;
        }

        internal void ChangeLifecycle(EphemeralEnvironmentLifecycle lifecycle)
        {
            // Enforces set-once. A second call, even with the same lifecycle, throws
            // InvalidOperationException and leaves the existing id in place.
            if (LifecycleId is not null)
            {
                throw new InvalidOperationException("LifecycleId has already been set and cannot be changed.");
            }

            this.LifecycleId = lifecycle.Id.ToLifecycleId();
        }
        
        /// <summary>
        ///     We can't set the lifecycle to a dynamic one for Ephemeral Environments - which is why we disallow setting the lifecycle so the outside world can't even try.
        ///     However, during import, we assume that this is a perfectly acceptable exercise, and just replace it with the default EE one.
        ///     This is so it's easier to support "out of the box" style imports, where the Lifecycle will default to something that doesn't work without this backdoor.  
        /// </summary>
        public void ChangeLifecycleForBentoImport(EphemeralEnvironmentLifecycle lifecycle)
        {
            // Unlike ChangeLifecycle, this overwrites any existing id without checking.
            this.LifecycleId = lifecycle.Id.ToLifecycleId();
        }
        
        [GenerateIDeepCloneable]
        internal partial class JsonColumn
        {
            public string? Description { get; set; }

            public bool UseGuidedFailure { get; set; }

            public List<ExtensionSettingsValues> ExtensionSettings { get; set; } = new();

            public AutomaticDeprovisioningRule? AutomaticDeprovisioningRule { get; set; }

            public LifecycleId? LifecycleId { get; set; }
        }
    }
}
