/*
 * Records audit events into a relational transaction. Every Store call stamps the event with the
 * clock time and the acting identity before inserting it. The model-based overload also updates
 * the model's modification metadata, collects related document ids from attributed properties and
 * attaches an HTML diff of the stored and new model. The diff serializer's contract resolver
 * routes Encrypted members through EventStoreHashCalculator, so secrets reach the diff only as
 * salted hashes. The salt comes from WithConsistentHash when it has been called; otherwise a fresh
 * random salt is made for each serializer built.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Octopus.Core.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nevermore;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Internals.DiffMatchPatch;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Shared.Util;
using Octopus.Time;

namespace CalvaDor.Auditing
{
    public class EventStore : IEventStore
    {
        private readonly IClock clock;
        /// <summary>
        /// Null unless WithConsistentHash ran. While null, every BuildSerializer call gets a new
        /// random salt, so the same secret hashes differently in two events.
        /// </summary>
        private byte[] salt;
        
        public EventStore(IClock clock)
        {
            this.clock = clock;
        }

        [Obsolete("For testing only")]
        public EventStore WithConsistentHash(string seed = "consistent")
        {
            salt = Encoding.UTF8.GetBytes(seed);
            return this;
        }

        public void Store(IRelationalTransaction session, Event @event, IOctopusPrincipalInternal principal)
        {
            // This overload records only time and identity, leaving Details and related document
            // ids as the caller set them.
            CaptureEventOccurredAt(@event);
            CaptureEventIdentity(@event, principal);
            session.Insert(@event);
        }

        public void Store<TDocument>(IRelationalTransaction session, Event @event, TDocument model) where TDocument : class, IId
        {
            // Without an established principal, null is passed and the event is attributed to the
            // system user.
            Store(session, @event, model, OctopusPrincipal.IsEstablished ? OctopusPrincipal.Current : null);
        }

        public void Store<TDocument>(IRelationalTransaction session, Event @event, TDocument model, IOctopusPrincipal currentPrincipal) where TDocument : class, IId
        {
            var document = model as IDocument;

            // Only IDocument models carry metadata, and LastModifiedBy becomes null without a
            // principal. The clock is read again for Occurred, so the two timestamps can differ
            // slightly.
            if (document != null)
            {
                var metadata = document.GetMetadata();
                metadata.LastModifiedBy = currentPrincipal?.Username;
                metadata.LastModifiedOn = clock.GetUtcTime();
            }

            CaptureEventOccurredAt(@event);
            CaptureEventIdentity(@event, currentPrincipal);
            CaptureRelatedDocuments(@event, model);
            CaptureDiff(session, @event, model);
            
            session.Insert(@event);
        }

        public void CaptureDiff<TDocument>(IRelationalTransaction session, Event @event, TDocument model) where TDocument : class, IId
        {
            // Each early return leaves Details untouched: no model, a category that is not a
            // document modification, or a model type marked DetailsNotAudited.
            if (model == null) return;

            if (!@event.Category.IsDocumentModificationEvent()) return;

            if (model.GetType().GetCustomAttributes(typeof(DetailsNotAuditedAttribute), true).Any()) return;

            // Source and payload share this serializer and so one salt. An unchanged secret
            // therefore hashes to the same text on both sides and drops out of the diff.
            var serializer = BuildSerializer();

            // create an empty json document to represent deletions
            var payload = @event.Category.IsDelete() ?
                new JObject() : JObject.FromObject(model, serializer);

            // On update, the stored row is diffed against the new model. On create nothing is
            // found, so the diff starts from {}. On delete, the stored row (or the model if none
            // loads) is diffed against {}. If the stored row already holds the new values, both
            // sides match and no change shows.
            var original = session.Load<TDocument>(model.Id);
            var source = original != null ? JObject.FromObject(original, serializer) :
                @event.Category.IsDelete() ? JObject.FromObject(model, serializer) : new JObject();

            var engine = new GoogleDiffMatchPatch();
            // Diffs the serialized JSON text, then semantic cleanup merges fragmented edits into
            // readable runs before rendering to HTML.
            var diff = engine.DiffMain(source.ToString(), payload.ToString());
            engine.diff_cleanupSemantic(diff);
            @event.Details = engine.diff_prettyHtml(diff);
        }

        JsonSerializer BuildSerializer()
        {
            var hasher = new EventStoreHashCalculator(salt);

            // The same hasher goes to the resolver for Encrypted members and to the settings in
            // place of a master key.
            var settings = RelationalStoreFactory.CreateJsonSerializerSettings(
                new EventStoreContractResolver(hasher), hasher);

            return JsonSerializer.Create(settings);
        }

        public static void CaptureRelatedDocuments<TDocument>(Event @event, TDocument model) where TDocument : class, IId
        {
            if (model != null)
            {
                // Each AuditRelated value is cast to string, so such properties must be
                // string-typed; null values are skipped.
                foreach (var referenceValue in TypeDescriptor.GetProperties(model).OfType<PropertyDescriptor>()
                    .Where(p => p.Attributes.OfType<Attribute>().Any(a => a is AuditRelatedAttribute))
                    .Select(p => (string) p.GetValue(model))
                    .Where(value => value != null))
                {
                    @event.RelatedDocumentIds.Add(referenceValue);
                }

                // Also store the entire value of AuditRelatedCollectionAttribute'd reference collections.
                foreach (var referenceCollection in TypeDescriptor.GetProperties(model).OfType<PropertyDescriptor>()
                    .Where(p => p.Attributes.OfType<Attribute>().Any(a => a is AuditRelatedCollectionAttribute))
                    .Select(p => (ReferenceCollection) p.GetValue(model))
                    .Where(value => value != null))
                {
                    @event.RelatedDocumentIds.AddRangeUnique(referenceCollection);
                }
            }

            // Runs even when model is null.
            RelatedDocumentReferences.DenormalizeSpecialRelatedDocumentReferences(@event);
        }

        public static void CaptureEventIdentity(Event @event, IOctopusPrincipal currentPrincipal)
        {
            // Each field falls back on its own: a principal with a null Id still gets the system
            // user's Id, and a missing EstablishedWith becomes "Unknown".
            @event.UserId = currentPrincipal?.Id ?? Core.Model.Users.User.SystemUser.Id;
            @event.Username = currentPrincipal?.Username ?? Core.Model.Users.User.SystemUser.Username;
            @event.IdentityEstablishedWith = currentPrincipal?.EstablishedWith ?? "Unknown";
        }

        public void CaptureEventOccurredAt(Event @event)
        {
            @event.Occurred = clock.GetUtcTime();
        }
    }

}
