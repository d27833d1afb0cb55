/*
 * The serializable export form of an artifact, tied to Artifact by the IsExportModelFor attribute.
 * It carries the same eleven fields as ArtifactAudit, but with public setters. It can be built
 * from an artifact, or created empty and then filled by Newtonsoft.Json during deserialization.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.Serialization.ExportModel;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.ServerTasks
{
    [IsExportModelFor(typeof(Artifact))]
    public class ArtifactExport
    {
        /// <summary>
        /// Newtonsoft.Json picks this empty constructor and then assigns each property from the
        /// JSON through its setter.
        /// </summary>
        [JsonConstructor]
        public ArtifactExport()
        {
        }

        public ArtifactExport(Artifact input)
        {
            Id = input.Id;
            Filename = input.Filename;
            Source = input.Source;
            Created = input.Created;
            ProjectId = input.ProjectId;
            TenantId = input.TenantId;
            EnvironmentId = input.EnvironmentId;
            ServerTaskId = input.ServerTaskId;
            SpaceId = input.SpaceId;
            LogCorrelationId = input.LogCorrelationId;
            ContentAttachmentKey = input.ContentAttachmentKey;
        }
    
        /// <summary>
        /// The setters are public so the deserializer, or any caller, can assign a field after
        /// construction.
        /// </summary>
        public string Id { get; set; }
        public string Filename { get; set; }
        public string Source { get; set; }
        public DateTimeOffset Created { get; set; }
        public ProjectId ProjectId { get; set; }
        public TenantId TenantId { get; set; }
        public DeploymentEnvironmentId EnvironmentId { get; set; }
        public string ServerTaskId { get; set; }
        public SpaceId SpaceId { get; set; }
        public string LogCorrelationId { get; set; }
        public ContentAttachmentKey ContentAttachmentKey { get; set; }
    }
}
