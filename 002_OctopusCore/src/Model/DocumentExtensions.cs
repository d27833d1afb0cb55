/*
 * Attaches an OctopusDocumentMetadata to any IDocument instance. It is created on first request
 * and held weakly, so it lives only as long as the document does.
 */
using System.Runtime.CompilerServices;
using Octopus.Data.Model;

namespace Octopus.Core.Model
{
    public static class DocumentExtensions
    {
        static readonly ConditionalWeakTable<object, OctopusDocumentMetadata> MetadataTable = new ConditionalWeakTable<object, OctopusDocumentMetadata>();
        public static OctopusDocumentMetadata GetMetadata(this IDocument document)
        {
            return MetadataTable.GetOrCreateValue(document);
        }
    }
}
