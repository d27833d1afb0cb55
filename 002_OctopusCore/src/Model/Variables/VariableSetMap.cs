/*
 * Maps variable sets to storage, widening the Id column to 150 characters. It promotes owner,
 * version, frozen flag, related document ids and space to columns, and records related documents
 * under RelatedDocument.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.Variables
{
    [DocumentTypeAuditFilter(Key = "variableset")]
    public class VariableSetMap : DocumentMap<VariableSet>
    {
        public const int MaxLengthOverride = 150;
        public VariableSetMap()
        {
            IdColumn.MaxLength = MaxLengthOverride;
            Column(m => m.OwnerId);
            Column(m => m.Version);
            Column(m => m.IsFrozen);
            Column(m => m.RelatedDocumentIds);
            Column(m => m.SpaceId);

            RelatedDocuments(m => m.RelatedDocuments, "RelatedDocument");
        }
    }
}
