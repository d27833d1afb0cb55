/*
 * Contract for saving a named data stream alongside related document references.
 */
using System.IO;
using Octopus.Platform.Model;

namespace CalvaDor.Orchestration.Deploy
{
    public interface IArtifactStorage
    {
        void StoreArtifact(ReferenceCollection relatedDocuments, string filename, Stream data);
    }
}
