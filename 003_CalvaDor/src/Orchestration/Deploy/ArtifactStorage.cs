/*
 * Stores an artifact in two phases: an Artifact document is saved and committed in its own
 * session, and then the content stream is written as an attachment under that document's key. The
 * attachment is encrypted with the master key.
 */
using System.Collections.Generic;
using System.IO;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Certificates;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Model;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Deployment.Server.Security.MasterKey;
using Octopus.Platform.Util;
using Raven.Abstractions.Data;
using Raven.Client;

namespace CalvaDor.Orchestration.Deploy
{
    public class ArtifactStorage : IArtifactStorage
    {
        private readonly IDocumentStore store;
        private readonly IMasterKeyEncryption encryption;

        public ArtifactStorage(IDocumentStore store, IMasterKeyEncryption encryption)
        {
            this.store = store;
            this.encryption = encryption;
        }

        public void StoreArtifact(ReferenceCollection relatedDocuments, string filename, Stream data)
        {
            string attachmentKey;

            using (var session = store.SafeOpenSession())
            {
                var artifact = new Artifact(filename);
				artifact.RelatedDocumentIds.AddRange(relatedDocuments);

                // Update runs before Store, and ContentAttachmentKey is read only after
                // SaveChanges.
                artifact.Update();

                session.Store(artifact);

                session.SaveChanges();

                // The key is copied out of the session so it can still be used after the session
                // is disposed.
                attachmentKey = artifact.ContentAttachmentKey;
            }

            // The attachment is written after the session closes, so the document is already
            // committed when the content arrives.
            store.DatabaseCommands.PutEncryptedAttachment(encryption, attachmentKey, data, null, (Etag) null);
        }
    }
}
