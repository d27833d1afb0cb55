namespace Octopus.Core.Model
{
    // a document type marked with this is left out of the audit filter document types list.
    public interface IAmExcludedFromAuditFilterDocumentTypes
    {
    }
}
