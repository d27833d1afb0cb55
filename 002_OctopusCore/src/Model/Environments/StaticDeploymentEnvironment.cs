/*
 * Represents a static-type environment that keeps its editable settings in a nested JsonColumn
 * object behind [NotMapped] overrides, with custom field values held in a separate list. Dynamic
 * infrastructure is a stored flag changed through ChangeAllowDynamicInfrastructure. Export builds
 * an export model from the environment. Import rebuilds an environment through a private
 * constructor that assigns each exported field, converting extension settings and tags on the way.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.CustomFields;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Environments
{
    [GenerateIExportable]
    [GenerateIAuditable]
    [DisplayName("Environment")]
    public partial class StaticDeploymentEnvironment : DeploymentEnvironmentBase, IAuditable<StaticDeploymentEnvironmentAudit>, IExportable<StaticDeploymentEnvironment, StaticDeploymentEnvironmentExport>
    {
        /// <summary>
        /// The inline initialiser runs before any constructor body, so the import constructor's
        /// assignments to Json-backed properties land in an existing object.
        /// </summary>
        StaticDeploymentEnvironment.JsonColumn Json { get; set; } = new();
        /// <summary>
        /// The readonly field means the list instance itself is never replaced; callers see it only
        /// as IReadOnlyList.
        /// </summary>
        readonly List<EnvironmentCustomFieldValue> customFields = new();

        // The environment's custom field values, stored as owned rows (see StaticDeploymentEnvironmentEntityTypeConfiguration).
        public IReadOnlyList<EnvironmentCustomFieldValue> CustomFields => customFields;

        [JsonConstructor]
        private StaticDeploymentEnvironment()
        {
        }

        public StaticDeploymentEnvironment(SpaceId spaceId, DeploymentEnvironmentId id, string name, string slug, string? description = null)
            : base(spaceId, id, name, slug, description)
        {

        }

        /// <summary>
        /// Assignments such as the import constructor's Type = input.Type are discarded, so the
        /// type always reads Static.
        /// </summary>
        public override DeploymentEnvironmentType Type { get => DeploymentEnvironmentType.Static; protected set { } }

        [NotMapped]
        public override string? Description { get => Json.Description; protected set => Json.Description = value; }

        [NotMapped]
        public override bool UseGuidedFailure { get => Json.UseGuidedFailure; protected set => Json.UseGuidedFailure = value; }

        [NotMapped]
        public override bool AllowDynamicInfrastructure { get => Json.AllowDynamicInfrastructure; protected set => Json.AllowDynamicInfrastructure = value; }

        [NotMapped]
        [AuditableProperty(ConverterType = typeof(ExtensionSettingsValuesAuditExportConverter))]
        [ExportableProperty(ConverterType = typeof(ExtensionSettingsValuesAuditExportConverter))]
        public override IReadOnlyList<ExtensionSettingsValues> ExtensionSettings
        {
            get => Json.ExtensionSettings;
            // ToList copies the incoming sequence, so the stored list is independent of the
            // caller's. A null value throws.
            protected set => Json.ExtensionSettings = value.ToList();
        }

        public void ChangeGuidedFailure(bool useGuidedFailure)
        {
            UseGuidedFailure = useGuidedFailure;
        }

        public void ChangeAllowDynamicInfrastructure(bool allowDynamicInfrastructure)
        {
            this.AllowDynamicInfrastructure = allowDynamicInfrastructure;
        }

        public StaticDeploymentEnvironmentAudit Audit()
        {
            return new StaticDeploymentEnvironmentAudit(this);
        }

        private StaticDeploymentEnvironment(StaticDeploymentEnvironmentExport input)
        {
            // Each value goes through the same properties ordinary code uses, so Description and
            // the other Json-backed values end up in the Json object. Custom fields are not
            // imported, so the list stays empty.
            Type = input.Type;
            Id = input.Id;
            Name = input.Name;
            Description = input.Description;
            SortOrder = input.SortOrder;
            UseGuidedFailure = input.UseGuidedFailure;
            Slug = input.Slug;
            AllowDynamicInfrastructure = input.AllowDynamicInfrastructure;
            SpaceId = input.SpaceId;
            ExtensionSettings = ExtensionSettingsValuesAuditExportConverter.Import(input.ExtensionSettings);
            LastModified = input.LastModified;
            Tags = EnvironmentTagsExportConverter.Import(input.Tags);
        }

        public static StaticDeploymentEnvironment Import(StaticDeploymentEnvironmentExport other)
        {
            return new StaticDeploymentEnvironment(other);
        }

        public StaticDeploymentEnvironmentExport Export()
        {
            return new StaticDeploymentEnvironmentExport(this);
        }

        [GenerateIDeepCloneable]
        internal partial class JsonColumn
        {
            public string? Description { get; set; }
            public bool UseGuidedFailure { get; set; }
            public bool AllowDynamicInfrastructure { get; set; }
            public List<ExtensionSettingsValues> ExtensionSettings { get; set; } = new();
        }

    }
}
