/*
 * Holds a read-only record of one artifact's identity, file details, creation time, task and log
 * links, content key and its project, tenant, environment and space scope. The constructor reads
 * each value from the given artifact once and assigns it to a get-only property, so the record
 * cannot be reassigned after construction.
 */
using System;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.ServerTasks
{
    public class ArtifactAudit
    {
        public ArtifactAudit(Artifact input)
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
        /// None of these properties has a setter, so the constructor is the only place they receive
        /// values.
        /// </summary>
        public string Id { get; }
        public string Filename { get; }
        public string Source { get; }
        public DateTimeOffset Created { get; }
        public ProjectId ProjectId { get; }
        public TenantId TenantId { get; }
        public DeploymentEnvironmentId EnvironmentId { get; }
        public string ServerTaskId { get; }
        public SpaceId SpaceId { get; }
        public string LogCorrelationId { get; }
        public ContentAttachmentKey ContentAttachmentKey { get; }
    }
}
