/*
 * Builds a flat export snapshot of a StaticDeploymentEnvironment. Scalar fields are copied
 * directly, while extension settings and tags go through their own export converters.
 * Newtonsoft.Json uses the parameterless JsonConstructor when reading an export back and fills the
 * init-only properties. The other constructor produces an export from a live entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Serialization.ExportModel;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Environments
{
    [IsExportModelFor(typeof(StaticDeploymentEnvironment))]
    public class StaticDeploymentEnvironmentExport
    {
        [JsonConstructor]
        public StaticDeploymentEnvironmentExport()
        {
        }

        public StaticDeploymentEnvironmentExport(StaticDeploymentEnvironment input)
        {
            Type = input.Type;
            Description = input.Description;
            UseGuidedFailure = input.UseGuidedFailure;
            AllowDynamicInfrastructure = input.AllowDynamicInfrastructure;
            ExtensionSettings = ExtensionSettingsValuesAuditExportConverter.Export(input.ExtensionSettings);
            Id = input.Id;
            Name = input.Name;
            SortOrder = input.SortOrder;
            Slug = input.Slug;
            SpaceId = input.SpaceId;
            Tags = EnvironmentTagsExportConverter.Export(input.Tags);
            LastModified = input.LastModified;
            // ToArray copies DataVersion into a new array, so the export does not share the
            // entity's buffer. A null version stays null.
            DataVersion = input.DataVersion is not null ? input.DataVersion.ToArray() : null;
        }

        public DeploymentEnvironmentType Type { get; init; }
        public string? Id { get; init; }
        /// <summary>
        /// Name and Slug are non-nullable but start as null!, so they rely on the constructor or
        /// the deserializer to set them.
        /// </summary>
        public string Name { get; init; } = null!;
        public string? Description { get; init; }
        public int SortOrder { get; init; }
        public bool UseGuidedFailure { get; init; }
        public string Slug { get; init; } = null!;
        public bool AllowDynamicInfrastructure { get; init; }
        public SpaceId? SpaceId { get; init; }
        public List<ExtensionSettingsValues>? ExtensionSettings { get; init; }
        /// <summary>
        /// Tags defaults to an empty collection, so an export read without a Tags entry still has a
        /// non-null value.
        /// </summary>
        public ReferenceCollection Tags { get; set; } = new ReferenceCollection();
        public DateTimeOffset LastModified { get; init; }
        public byte[]? DataVersion { get; init; }
    }
}
