/*
 * Copies the last-modified user and time between each document's in-memory metadata object and its
 * stored RavenDB metadata. The values are written on store and read back on load. Entities that
 * are not IDocument are ignored.
 */
using Octopus.Platform.Documents.Model;
using Raven.Client.Listeners;
using Raven.Json.Linq;

namespace CalvaDor.Storage {
	public class OctopusMetadataListener : IDocumentConversionListener, IDocumentStoreListener {
		public void EntityToDocument(string key, object entity, RavenJObject document, RavenJObject metadata) {}

		public void DocumentToEntity(string key, object entity, RavenJObject document, RavenJObject metadata)
		{
			var doc = entity as IDocument;

			if (doc == null) return;

			var meta = doc.GetMetadata();
			// An absent metadata entry leaves the property null.
			meta.LastModifiedBy = metadata["Octopus-Last-Modified-By"] == null ? null : metadata["Octopus-Last-Modified-By"].Value<string>();
			meta.LastModifiedOn = metadata["Octopus-Last-Modified-On"] == null ? null : metadata["Octopus-Last-Modified-On"].Value<System.DateTimeOffset?>();
		}

		public bool BeforeStore(string key, object entityInstance, RavenJObject metadata, RavenJObject original)
		{
			var doc = entityInstance as IDocument;

			if (doc == null) return false;

			var meta = doc.GetMetadata();
			metadata["Octopus-Last-Modified-By"] = meta.LastModifiedBy;
			metadata["Octopus-Last-Modified-On"] = meta.LastModifiedOn;

			// Only the metadata changed, not the entity, so false reports the entity itself as
			// unmodified.
			return false;
		}

		public void AfterStore(string key, object entityInstance, RavenJObject metadata) {}
	}
}
