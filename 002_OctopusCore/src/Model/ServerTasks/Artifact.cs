using System;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.ServerTasks
{
    /// <summary>
    /// A file collected during a server task. The record holds the file's name and scope (taken
    /// from the task); the content itself lives in the attachment store under ContentAttachmentKey.
    /// </summary>
    public class Artifact : Aggregate, IDocument, ICanChangeSpace
    {
        /// <summary>
        /// For the store and the serializer, which fill in every property after construction.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        Artifact()
        {
            Id = null!;
            Filename = null!;
            ServerTaskId = null!;
            SpaceId = null!;
            ContentAttachmentKey = null!;
        }

        Artifact(string id, ServerTask serverTask, string filename, string? logCorrelationId, ContentAttachmentKey contentAttachmentKey)
        {
            Id = id;
            Filename = filename;
            Created = DateTimeOffset.UtcNow;
            ServerTaskId = serverTask.Id;
            SpaceId = serverTask.SpaceId;
            ProjectId = serverTask.ProjectId;
            EnvironmentId = serverTask.EnvironmentId;
            TenantId = serverTask.TenantId;
            LogCorrelationId = logCorrelationId;
            ContentAttachmentKey = contentAttachmentKey;
        }

        /// <summary>
        /// The content is stored under a key derived from the artifact's own id.
        /// </summary>
        public static Artifact CreateWithDefaultContentAttachmentKey(string id, ServerTask serverTask, string filename, string? logCorrelationId = null)
            => new(id, serverTask, filename, logCorrelationId, new ContentAttachmentKey(id));

        /// <summary>
        /// The content is already stored (or will be) under a key the caller holds.
        /// </summary>
        public static Artifact CreateWithExternalContentAttachmentKey(string id, ServerTask serverTask, string filename, string? logCorrelationId, ContentAttachmentKey contentAttachmentKey)
            => new(id, serverTask, filename, logCorrelationId, contentAttachmentKey);

        public string Id { get; private set; }

        string INamed.Name => Filename;

        public string Filename { get; private set; }
        public string? Source { get; set; }
        public DateTimeOffset Created { get; private set; }
        public ProjectId? ProjectId { get; set; }
        public TenantId? TenantId { get; set; }
        public DeploymentEnvironmentId? EnvironmentId { get; set; }
        public string ServerTaskId { get; private set; }
        public SpaceId SpaceId { get; private set; }
        public string? LogCorrelationId { get; private set; }
        public ContentAttachmentKey ContentAttachmentKey { get; private set; }

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }
    }
}
