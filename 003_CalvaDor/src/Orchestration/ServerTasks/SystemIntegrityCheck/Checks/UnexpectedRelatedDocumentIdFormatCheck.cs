/*
 * Integrity check that reports every EventRelatedDocument row whose RelatedDocumentId contains no
 * hyphen, one message per row, with priority 1.
 */
using System.Data;
using Nevermore;

namespace CalvaDor.Orchestration.ServerTasks.SystemIntegrityCheck.Checks
{
    public class UnexpectedRelatedDocumentIdFormatCheck : BoundedSqlQueryCheck
    {
        public UnexpectedRelatedDocumentIdFormatCheck(IRelationalTransaction relationalTransaction) : base(relationalTransaction)
        {
        }

        public override string Description => "Unexpected related document id format";

        public override int Priority => 1;

        protected override string Query => "SELECT [Id], [RelatedDocumentId], [EventId] FROM [EventRelatedDocument] WHERE RelatedDocumentId NOT LIKE '%-%'";

        protected override string Map(IDataReader dr)
        {
            // Columns are read by position from Query, where index 1 is RelatedDocumentId and
            // index 2 is EventId; the Id column is selected but not used.
            return $"The RelatedDocumentId '{dr[1]}' for Event Id '{dr[2]}' is not in the expected format.";
        }
    }
}
