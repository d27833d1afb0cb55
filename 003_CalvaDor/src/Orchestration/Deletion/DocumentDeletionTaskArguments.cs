/*
 * Holds the id and type of a document to delete.
 */
namespace CalvaDor.Orchestration.Deletion
{
    public class DocumentDeletionTaskArguments
    {
        public string DocumentId { get; set; }
        public string DocumentType { get; set; }
    }
}
