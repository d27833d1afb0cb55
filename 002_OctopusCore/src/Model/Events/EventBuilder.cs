/*
 * Collects the parts of an audit Event and produces it with Build. Append and AppendReference grow
 * the message text in call order, and each reference records where its display text sits in that
 * text. AlsoRelatesTo and the With*Id shorthands add ids to a related-documents set without
 * touching the text. Other With* calls store optional metadata, and a later call overwrites an
 * earlier one. Build copies the current state into a new Event, so it can be called after any
 * number of steps. EventBuilder<TModel> pairs a builder with a model and delegates to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using Octopus.Shared.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Events
{
    public class EventBuilder
    {
        readonly SpaceId? spaceId;
        string? details;
        string? comments;
        string? ipAddress;
        ChangeDetails changeDetails;
        string? userName;
        UserId? userId;
        DateTimeOffset? occurred;
        string? identityEstablishedWith;
        string? userAgent;
        /// <summary>
        /// Each entry stores a document id with the start offset and length of its display text
        /// inside messageBuilder.
        /// </summary>
        readonly List<Octopus.Core.Resources.EventReference> references = new();
        /// <summary>
        /// Compared case-insensitively, so ids differing only in letter case are stored once. Only
        /// AlsoRelatesTo and its shorthands add to this set.
        /// </summary>
        HashSet<string> additionalReferences = new(StringComparer.OrdinalIgnoreCase);
        readonly StringBuilder messageBuilder = new();

        public EventBuilder(EventCategory category, SpaceId spaceId)
        {
            Category = category;
            this.spaceId = spaceId;
        }

        public EventCategory Category { get; }

        /// <summary>
        /// No separator is inserted; text is joined exactly as given.
        /// </summary>
        public EventBuilder Append(string message)
        {
            messageBuilder.Append(message);
            return this;
        }

        /// <summary>
        /// Appends the message with its placeholders filled from the arguments, as string.Format does.
        /// </summary>
        public EventBuilder WithMessage(string format, params object?[] args) => Append(string.Format(format, args));

        /// <summary>
        /// Named documents with a valid id become a linked reference. Named documents with an
        /// invalid id add only their name as plain text. Unnamed documents with a valid id become a
        /// reference with empty display text. Anything else throws.
        /// </summary>
        public EventBuilder AppendReference<TDocument, TKey>(TDocument document) where TDocument : class, IId<TKey>
        {
            if (document is INamed nameable)
            {
                if (DocumentIdParser.IsValidDocumentId(document.Id))
                    return AppendReference(nameable.Name, document.Id);
                return Append(nameable.Name);
            }

            if (DocumentIdParser.IsValidDocumentId(document.Id))
                return AppendReference(displayText: null, document.Id);

            throw new InvalidOperationException($"Cannot append an audit log reference for a document without a name or a valid ID. Document type was {document.GetType()} with id {document.Id}. If this is intentional consider adding a new implementation of IContributeEvent for your entity type with custom logging behavior.");
        }

        /// <summary>
        /// The same as AppendReference&lt;TDocument, TKey&gt;, with the key type read from the
        /// document's IId&lt;TKey&gt;.
        /// </summary>
        public EventBuilder AppendReference<TKey>(IId<TKey> document)
            => AppendReference<IId<TKey>, TKey>(document);

        public EventBuilder AppendReference<TKey>(string? displayText, TKey documentId)
        {
            // Validation runs before any text is appended, so an invalid id throws with the
            // message unchanged.
            DocumentIdParser.AssertValidDocumentId(documentId);

            // The offset is taken before appending. For example, after "Deployed " (length 9),
            // appending "Web" records start 9 and length 3.
            var startIndex = messageBuilder.Length;
            messageBuilder.Append(displayText);

            // These two identifier types are stored by their legacy string form; every other key
            // uses ToString.
            var stringValue = documentId switch
            {
                DeploymentSettingsIdentifier key => key.ToLegacyStringId(),
                VariableSetIdentifier key => key.ToLegacyStringId(),
                _ => documentId!.ToString()!,
            };
            // A null display text still records the reference, with length 0 at the current
            // position.
            references.Add(new Octopus.Core.Resources.EventReference(stringValue, startIndex, displayText?.Length ?? 0));

            return this;
        }

        public EventBuilder AlsoRelatesTo(string? documentId)
        {
            // We allow users to pass in empty or null strings, to make call sites a lot cleaner,
            // because users may have a statement like `owner as IId<string> or null`, and calling
            // WhereNotNullOrWhitespace on call sites is just messy 
            if (!string.IsNullOrEmpty(documentId))
            {
                // Null and empty ids are skipped before this point, but a whitespace-only id is
                // not filtered here, unlike the collection overload.
                DocumentIdParser.AssertValidDocumentId(documentId);
                additionalReferences.Add(documentId!);
            }

            return this;
        }

        /// <summary>
        /// These shorthands add the typed id's Value to the related documents only; none of them
        /// writes message text.
        /// </summary>
        public EventBuilder WithProjectId(ProjectId projectId) => AlsoRelatesTo(projectId.Value);
        public EventBuilder WithEnvironmentId(DeploymentEnvironmentId environmentId) => AlsoRelatesTo(environmentId.Value);
        public EventBuilder WithDeploymentId(DeploymentId deploymentId) => AlsoRelatesTo(deploymentId.Value);
        public EventBuilder WithReleaseId(ReleaseId releaseId) => AlsoRelatesTo(releaseId.Value);
        public EventBuilder WithTenantId(TenantId tenantId) => AlsoRelatesTo(tenantId.Value);

        /// <summary>
        /// Null or whitespace entries are skipped; every remaining id is validated before it is
        /// added.
        /// </summary>
        public EventBuilder AlsoRelatesTo(ReferenceCollection? relatedDocumentIds)
        {
            foreach (var id in relatedDocumentIds.WhereNotNullOrWhiteSpace())
            {
                DocumentIdParser.AssertValidDocumentId(id);
                additionalReferences.Add(id);
            }

            return this;
        }

        public EventBuilder WithComments(string? comments)
        {
            this.comments = comments;
            return this;
        }

        public EventBuilder WithDetails(string? details)
        {
            this.details = details;
            return this;
        }

        public EventBuilder WithChangeDetails(ChangeDetails? changeDetails)
        {
            // Replaces any earlier value; Build copies it only when it is non-null.
            this.changeDetails = changeDetails!;
            return this;
        }

        /// <summary>
        /// Only a ProjectVariables owner contributes, by relating its OwnerId; any other type
        /// returns the builder unchanged.
        /// </summary>
        public EventBuilder WithOwnerContributions<TDocument>(TDocument owner)
        {
            switch (owner)
            {
                case ProjectVariables projectVariables:
                    return AlsoRelatesTo(projectVariables.OwnerId);
            }

            return this;
        }

        public EventBuilder FromIpAddress(string? ipAddress)
        {
            this.ipAddress = ipAddress;
            return this;
        }

        public EventBuilder WithUserId(UserId? userId)
        {
            this.userId = userId;
            return this;
        }

        public EventBuilder WithUsername(string? userName)
        {
            this.userName = userName;
            return this;
        }

        public EventBuilder WithUserAgent(string? userAgent)
        {
            this.userAgent = userAgent;
            return this;
        }

        public EventBuilder WithOccurred(DateTimeOffset? occurred)
        {
            this.occurred = occurred;
            return this;
        }

        public EventBuilder WithIdentityEstablishedWith(string? identityEstablishedWith)
        {
            this.identityEstablishedWith = identityEstablishedWith;
            return this;
        }

        /// <summary>
        /// The wrapper holds this same builder instance, so later Append or With calls here still
        /// affect what it builds.
        /// </summary>
        public EventBuilder<TModel> ForModel<TModel>(TModel model) => new(this, model);

        public Event Build(string eventId)
        {
            // The message is fixed at this moment from messageBuilder's current contents.
            var eventItem = new Event(spaceId, eventId, Category, comments, details, messageBuilder.ToString(), ipAddress);
            eventItem.MessageReferences.AddRange(references);
            eventItem.RelatedDocumentIds.AddRange(additionalReferences);
            // Ids referenced in the message are added alongside the AlsoRelatesTo ids, so both
            // kinds count as related documents.
            eventItem.RelatedDocumentIds.AddRange(references.Select(r => r.ReferencedDocumentId));

            // Runs after both AddRange calls so it sees the complete related-id list.
            eventItem.DenormalizeSpecialRelatedDocumentReferences();

            // Unset values leave the Event's own defaults in place; for example, Occurred keeps
            // the UTC time the Event was constructed, and IdentityEstablishedWith keeps its
            // default text.
            if (userId is not null)
                eventItem.UserId = userId;

            if (userName is not null)
                eventItem.Username = userName;

            if (occurred.HasValue)
                eventItem.Occurred = occurred.Value;

            if (identityEstablishedWith is not null)
                eventItem.IdentityEstablishedWith = identityEstablishedWith;

            if (userAgent is not null)
                eventItem.UserAgent = userAgent;

            if (changeDetails is not null)
                eventItem.ChangeDetails = changeDetails;

            return eventItem;
        }
    }

    /// <summary>
    /// Pairs a builder with a model so callers can carry both; Build and Category go straight to
    /// the inner builder.
    /// </summary>
    public class EventBuilder<TModel>
    {
        readonly EventBuilder inner;

        public EventBuilder(EventBuilder inner, TModel model)
        {
            this.inner = inner;
            Model = model;
        }

        public TModel Model { get; }
        public Event Build(string eventId) => inner.Build(eventId);

        public EventCategory Category => inner.Category;
    }
}
