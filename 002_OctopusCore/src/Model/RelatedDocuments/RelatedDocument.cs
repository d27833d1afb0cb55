/*
 * A persisted link row that pairs one document, named by its id and table, with another document,
 * also named by id and table. All four values are set once in the constructor and have no public
 * setters.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Model.RelatedDocuments
{
    public class RelatedDocument : IId, ICanBePersisted, IAmExcludedFromAuditFilterDocumentTypes
    {
        public RelatedDocument(string id, string table, string relatedDocumentId, string relatedDocumentTable)
        {
            Id = id;
            Table = table;
            RelatedDocumentId = relatedDocumentId;
            RelatedDocumentTable = relatedDocumentTable;
        }

        public string Id { get; private set; }
        public string Table { get; private set; }

        public string RelatedDocumentId { get; private set; }
        public string RelatedDocumentTable { get; private set; }
    }
}
