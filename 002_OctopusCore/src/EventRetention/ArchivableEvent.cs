/*
 * Holds one event record kept for retention. Ids, user, time and message are plain properties.
 * Release, deployment, message references, comments, details and identity info have no columns of
 * their own: they read and write the single JsonColumn held in json. Replacing that instance
 * through Json or JsonBlob therefore changes what every one of those properties returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Events;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Features.Spaces;
using JsonColumn = Octopus.Core.Model.Events.Event.JsonColumn;

namespace Octopus.Core.EventRetention
{
    public class ArchivableEvent : IDocument, INamed
    {
        public string? Id { get; set; }
        public ProjectId? ProjectId { get; set; }
        public DeploymentEnvironmentId? EnvironmentId { get; set; }
        public TenantId? TenantId { get; set; }

        /// <summary>
        /// Not stored as its own column: getting or setting this reads or mutates the shared JSON
        /// column in place, like the other NotMapped properties below.
        /// </summary>
        [NotMapped]
        public string? ReleaseId
        {
            get => JsonBlob.ReleaseId;
            set => JsonBlob.ReleaseId = value;
        }

        [NotMapped]
        public string? DeploymentId
        {
            get => JsonBlob.DeploymentId;
            set => JsonBlob.DeploymentId = value;
        }

        public string? IpAddress { get; set; }
        public EventCategory Category { get; set; }
        public UserId? UserId { get; set; }
        public string? Username { get; set; }
        public DateTimeOffset Occurred { get; set; }
        public string? Message { get; set; }
        public ReferenceCollection RelatedDocumentIds { get; set; } = new();

        [NotMapped]
        public List<EventReference> MessageReferences
        {
            get => JsonBlob.MessageReferences;
            set => JsonBlob.MessageReferences = value;
        }

        [NotMapped]
        public string? Comments
        {
            get => JsonBlob.Comments;
            set => JsonBlob.Comments = value!;
        }

        [NotMapped]
        public string? Details
        {
            get => JsonBlob.Details;
            set => JsonBlob.Details = value!;
        }

        /// <summary>
        /// Starts as an empty column so the delegating properties have an instance to work on
        /// before anything is assigned.
        /// </summary>
        JsonColumn json = new();

        /// <summary>
        /// Reading always yields null. A write is kept only when it is non-null and the held column
        /// is still empty, so once json has content this setter leaves it as it is.
        /// </summary>
        JsonColumn Json
        {
            get => null!;
            set
            {
                if (value is not null && json.IsEmpty())
                {
                    json = value;
                }
            }
        }

        /// <summary>
        /// Returns the live column. A write replaces it only with a non-null, non-empty column;
        /// assigning an empty one keeps the previous content.
        /// </summary>
        JsonColumn JsonBlob
        {
            get => json;
            set
            {
                if (value is not null && !value.IsEmpty())
                {
                    json = value;
                }
            }
        }

        /// <summary>
        /// Defaults to an empty raw JSON object, so a new event has change details even when none
        /// are set.
        /// </summary>
        public JRaw ChangeDetails { get; set; } = new("{ }");

        [NotMapped]
        public string? IdentityEstablishedWith
        {
            get => JsonBlob.IdentityEstablishedWith;
            set => JsonBlob.IdentityEstablishedWith = value;
        }

        public string? UserAgent { get; set; }
        public SpaceId? SpaceId { get; set; }
        public long AutoId { get; set; }

        /// <summary>
        /// The INamed name is the message text, and it is excluded from JSON serialisation.
        /// </summary>
        [JsonIgnore]
        string INamed.Name => Message!;
    }
}
