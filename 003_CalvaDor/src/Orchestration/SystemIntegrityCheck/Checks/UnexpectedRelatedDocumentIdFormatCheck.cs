/*
 * Reports event related document rows whose RelatedDocumentId contains no hyphen.
 */
using System.Data;
using Nevermore;

namespace CalvaDor.Orchestration.SystemIntegrityCheck.Checks
{
    public class UnexpectedRelatedDocumentIdFormatCheck : BoundedSqlQueryCheck
    {
        public UnexpectedRelatedDocumentIdFormatCheck(IRelationalTransaction relationalTransaction) : base(relationalTransaction)
        {
        }

        public override string Description => "Unexpected related document id format";

        /// <summary>
        /// LIKE '%-%' matches any value with a hyphen anywhere, so only hyphen-free ids are
        /// returned.
        /// </summary>
        protected override string Query => "SELECT [Id], [RelatedDocumentId], [EventId] FROM [EventRelatedDocument] WHERE RelatedDocumentId NOT LIKE '%-%'";

        protected override string Map(IDataReader dr)
        {
            // The row's own Id, column 0, is selected but left out of the message.
            return $"The RelatedDocumentId '{dr[1]}' for Event Id '{dr[2]}' is not in the expected format.";
        }
    }
}
