using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using Octopus.Shared.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using Newtonsoft.Json;

namespace Octopus.Core.Model.Events
{
    /// <summary>
    /// Audit entry whose rarely queried fields live in one JSON column, while ids used for
    /// filtering stay as separate columns.
    /// </summary>
    [CanBeInSystemPartition]
    public partial class Event : IReferenceRelatedDocuments, IDocument, ICanChangeSpace
    {
        public const string JsonColumnName = nameof(Json);
        public const string JsonBlobColumnName = nameof(JsonBlob);

        // Store data we don't need for querying in a single JSON field
        // This allows us to more aggressively remove rarely used fields
        JsonColumn json = new();
        ChangeDetails changeDetails = new();

        /// <summary>
        /// Used by deserialisation; properties are then filled by their setters.
        /// </summary>
        [JsonConstructor]
        protected Event()
        {
        }

        /// <summary>
        /// Minimal entry with Created category and an empty message.
        /// </summary>
        public Event(SpaceId spaceId, string id) : this(spaceId, id, EventCategory.Created, null, null, "", null)
        {
        }

        public Event(SpaceId? spaceId, string id, EventCategory category, string? comments, string? details, string message, string? ipAddress) : this()
        {
            SpaceId = spaceId;
            Id = id;
            Category = category;
            Comments = comments;
            Details = details;
            Message = message;
            IpAddress = ipAddress;
        }

        public string Id { get; private set; }
        /// <summary>
        /// Holds every id the entry links to, from both message references and AlsoRelatesTo.
        /// </summary>
        public ReferenceCollection RelatedDocumentIds { get; private set; } = new ReferenceCollection();

        public ProjectId? ProjectId { get; private set; }
        public DeploymentEnvironmentId? EnvironmentId { get; private set; }
        public TenantId? TenantId { get; private set; }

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

        /// <summary>
        /// Defaults to the creation time of the object unless the builder sets Occurred.
        /// </summary>
        public DateTimeOffset Occurred { get; set; } = DateTimeOffset.UtcNow;

        public string? IpAddress { get; set; }
        public EventCategory Category { get; set; }
        public UserId? UserId { get; set; }
        public string? Username { get; set; }
        public string Message { get; set; }

        [NotMapped]
        public List<Resources.EventReference> MessageReferences
        {
            get => JsonBlob.MessageReferences;
            private set => JsonBlob.MessageReferences = value;
        }

        
        [NotMapped]
        public string? Comments
        {
            get => JsonBlob.Comments;
            private set => JsonBlob.Comments = value;
        }
        
        [NotMapped]
        public string? Details
        {
            get => JsonBlob.Details;
            set => JsonBlob.Details = value;
        }

        public ChangeDetails ChangeDetails
        {
            get => changeDetails;
            // Null is replaced with an empty instance so ChangeDetails is never null.
            set => changeDetails = value ?? new ChangeDetails();
        }


        /// <summary>
        /// Reads always return null; the setter only adopts incoming data when the current blob is
        /// still empty, so data already moved into JsonBlob is not overwritten.
        /// </summary>
        JsonColumn Json
        {
            // this code deserializes the json but then throws it away
            // This is only here so that EF correctly knows how to map the field
            get => null!;
            set
            {
                // There are edge cases (such as moving an environment to a new space) where EF won't map the columns specified by [NotMapped]
                // In this case, rather than ignoring the set, we migrate them to the new location
                // Migrating the columns when property is set is wrong with the cloner (and other mutating uses)
                // But luckily, the cloner does not analyze ValueSemantics/Equitable - so it will still work properly if we keep it that way
                
                if (value != null && json.IsEmpty())
                {
                    json = value;
                }
            }
        }

        /// <summary>
        /// An empty incoming blob is ignored, so a later empty value cannot wipe data already read.
        /// </summary>
        JsonColumn JsonBlob
        {
            get => json;
            set
            {
                // There are edge cases (such as moving an environment to a new space) where EF won't map the columns specified by [NotMapped]
                // In this case, rather than ignoring the set, we migrate them to the new location
                // Migrating the columns when property is set is wrong with the cloner (and other mutating uses)
                // But luckily, the cloner does not analyze ValueSemantics/Equitable - so it will still work properly if we keep it that way
                
                if (value != null && !value.IsEmpty())
                {
                    json = value;
                }
            }
        }
        
        /// <summary>
        /// Also the JsonColumn default, and IsEmpty treats this value as unset.
        /// </summary>
        public static readonly string DefaultIdentityEstablishedWith = "Command-line or tools";

        [NotMapped]
        public string IdentityEstablishedWith
        {
            get => JsonBlob.IdentityEstablishedWith;
            set => JsonBlob.IdentityEstablishedWith = value;
        }

        public string? UserAgent { get; set; }

        public SpaceId? SpaceId { get; private set; }

        [GenerateIDeepCloneable, GenerateIEquatable]
        internal partial class JsonColumn
        {
            [DeepCloner<EventMessageReferencesCloner, List<Resources.EventReference>>]
            public List<Resources.EventReference> MessageReferences { get; set; } = new();
            public string? Comments { get; set; }
            public string? Details { get; set; }
            public string IdentityEstablishedWith { get; set; } = DefaultIdentityEstablishedWith;

            public string? ReleaseId { get; set; }
            public string? DeploymentId { get; set; }

            /// <summary>
            /// Any field added to JsonColumn must be checked here, or the Json and JsonBlob setters
            /// will treat a blob holding only that field as empty and drop it.
            /// </summary>
            public bool IsEmpty()
            {
                //NOTE: When adding new fields, update this method to return FALSE if the fields has a valid value 
                return MessageReferences.Count == 0
                       && Comments == null
                       && Details == null
                       && IdentityEstablishedWith == DefaultIdentityEstablishedWith
                       && ReleaseId == null
                       && DeploymentId == null;
            }
        }

        public long AutoId { get; set; }

        [JsonIgnore]
        string INamed.Name => Message;

        /// <summary>
        /// Lets an entry move to another space; no other members change.
        /// </summary>
        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        public static EventBuilder Build(EventCategory category, SpaceId spaceId)
        {
            return new EventBuilder(category, spaceId);
        }

        /// <summary>
        /// A system event, such as a change to server configuration or a user: it belongs to no
        /// space, so its SpaceId stays null.
        /// </summary>
        public static EventBuilder Build(EventCategory category)
        {
            return new EventBuilder(category, null!);
        }

        public static EventBuilder Created<TModel, TKey>(SpaceId spaceId, TModel model) where TModel : class, IId<TKey>
        {
            return Build(EventCategory.Created, spaceId)
                .Append(model.GetType().DisplayName())
                .Append(" ")
                .AppendReference<TModel, TKey>(model)
                .Append(" was created");
        }

        public static EventBuilder Modified<TModel, TKey>(SpaceId spaceId, TModel model) where TModel : class, IId<TKey>
        {
            return Build(EventCategory.Modified, spaceId)
                .Append(model.GetType().DisplayName())
                .Append(" ")
                .AppendReference<TModel, TKey>(model)
                .Append(" was modified");
        }

        /// <summary>
        /// Space comes from the model when it has one; otherwise it is null despite the non-null
        /// annotation.
        /// </summary>
        public static EventBuilder Deleted<TModel, TKey>(TModel model) where TModel : class, IId<TKey>
        {
            return Build(EventCategory.Deleted, (model as IMayHaveSpace)?.SpaceId!)
                .Append(model.GetType().DisplayName())
                .Append(" ")
                .AppendReference<TModel, TKey>(model)
                .Append(" was deleted");
        }

        /// <summary>
        /// Sets the filterable project, environment and tenant columns directly.
        /// </summary>
        public void ChangeSpecialRelatedDocumentReferences(ProjectId? projectId, DeploymentEnvironmentId? environmentId, TenantId? tenantId)
        {
            ProjectId = projectId;
            EnvironmentId = environmentId;
            TenantId = tenantId;
        }

        /// <summary>
        /// Returns the first related id starting with the prefix, or null; with several matches,
        /// the first in the collection wins.
        /// </summary>
        public string? GetRelatedDocumentOrDefault(string prefix)
        {
            return RelatedDocumentIds.FirstOrDefault(id => id.StartsWith(prefix));
        }
    }
}
