/*
 * Flat, serializable snapshot of a Project used for export. The parameterless constructor lets
 * Newtonsoft.Json build an empty instance and fill its properties from JSON, while the Project
 * constructor copies each field from a live project. That constructor puts list-like values into
 * new collection objects and tag ids into a ReferenceCollection. IsExportModelFor ties this type
 * to Project.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Core.Model.Icons;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Serialization.ExportModel;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Projects
{
    [IsExportModelFor(typeof(Project))]
    public class ProjectExport
    {
        [JsonConstructor]
        public ProjectExport()
        {
        }

        /// <summary>
        /// Templates, AutoDeployReleaseOverrides and ExtensionSettings must be non-null on the
        /// input, since the List and HashSet constructors throw on null; ReleaseCreationStrategy
        /// and Icon go through ?. so a null there stays null.
        /// </summary>
        public ProjectExport(Project input)
        {
            SpaceId = input.SpaceId;
            Id = input.Id;
            Name = input.Name;
            Slug = input.Slug;
            Description = input.Description;
            ExecuteDeploymentsOnResilientPipeline = input.ExecuteDeploymentsOnResilientPipeline;
            IsDisabled = input.IsDisabled;
            VariableSetId = input.VariableSetId;
            DeploymentProcessId = input.DeploymentProcessId;
            DeploymentSettingsId = input.DeploymentSettingsId;
            ClonedFromProjectId = input.ClonedFromProjectId;
            ProjectGroupId = input.ProjectGroupId;
            LifecycleId = input.LifecycleId;
            AutoCreateRelease = input.AutoCreateRelease;
            PersistenceSettings = input.PersistenceSettings.DeepClone();
            DiscreteChannelRelease = input.DiscreteChannelRelease;
            IncludedLibraryVariableSetIds = new ReferenceCollection(input.IncludedLibraryVariableSetIds);
            UsedPackages = input.UsedPackages.Clone();
            TenantedDeploymentMode = input.TenantedDeploymentMode;
            // New List and HashSet instances mean adding or removing items on the export leaves
            // the project's own collections unchanged; the elements themselves are shared, not
            // copied.
            Templates = new List<ActionTemplateParameter>(input.Templates);
            ReleaseCreationStrategy = input.ReleaseCreationStrategy?.DeepClone();
            AutoDeployReleaseOverrides = new HashSet<AutoDeployReleaseOverride>(input.AutoDeployReleaseOverrides);
            ExtensionSettings = new List<ExtensionSettingsValues>(input.ExtensionSettings);
            LogoAttachmentKey = input.LogoAttachmentKey;
            LogoAttachmentMimeType = input.LogoAttachmentMimeType;
            Icon = input.Icon?.Export();
            AllowIgnoreChannelRules = input.AllowIgnoreChannelRules;
            ProvisioningRunbookId = input.ProvisioningRunbookId;
            DeprovisioningRunbookId = input.DeprovisioningRunbookId;
            CombineHealthAndSyncStatusInDashboardLiveStatus = input.CombineHealthAndSyncStatusInDashboardLiveStatus;
            
            // Tag ids are read through GetTagIds and gathered one by one, so the export holds
            // plain ids rather than owned tag entities.
            var projectTags = new ReferenceCollection();
            foreach (var tagId in input.GetTagIds())
            {
                projectTags.Add(tagId);
            }

            ProjectTags = projectTags;
            LastModified = input.LastModified;
            DataVersion = input.DataVersion;
        }

        public SpaceId SpaceId { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Slug { get; set; }
        public string Description { get; set; }
        public bool? ExecuteDeploymentsOnResilientPipeline { get; set; }
        public bool IsDisabled { get; set; }
        public string VariableSetId { get; set; }
        public string DeploymentProcessId { get; set; }
        public string DeploymentSettingsId { get; set; }
        public string ClonedFromProjectId { get; set; }
        public string ProjectGroupId { get; set; }
        public string LifecycleId { get; set; }
        public bool AutoCreateRelease { get; set; }
        public PersistenceSettings PersistenceSettings { get; set; }
        public bool DiscreteChannelRelease { get; set; }
        public ReferenceCollection IncludedLibraryVariableSetIds { get; set; }
        /// <summary>
        /// The initializer keeps ProjectTags an empty collection when deserialized JSON has no
        /// ProjectTags member; an explicit null in the JSON still sets null.
        /// </summary>
        public ReferenceCollection ProjectTags { get; set; } = new ReferenceCollection();
        public ReferenceCollection UsedPackages { get; set; }
        public TenantedDeploymentMode TenantedDeploymentMode { get; set; }
        public List<ActionTemplateParameter> Templates { get; set; }
        public ReleaseCreationStrategy ReleaseCreationStrategy { get; set; }
        public HashSet<AutoDeployReleaseOverride> AutoDeployReleaseOverrides { get; set; }
        public List<ExtensionSettingsValues> ExtensionSettings { get; set; }
        /// <summary>
        /// With DefaultValueHandling.Ignore, the logo key, logo MIME type and icon are omitted from
        /// serialized output when they hold their type's default value, such as null.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public LogoAttachmentKey LogoAttachmentKey { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public LogoAttachmentMimeType LogoAttachmentMimeType { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public IconExport Icon { get; set; }
        public bool AllowIgnoreChannelRules { get; set; }
        public RunbookId ProvisioningRunbookId { get; set; }
        public RunbookId DeprovisioningRunbookId { get; set; }

        public bool CombineHealthAndSyncStatusInDashboardLiveStatus { get; set; }
        public DateTimeOffset LastModified { get; set; }
        public byte[] DataVersion { get; set; }
    }
}
