namespace Octopus.Core.Model
{
    // this is used to contribute your types to the audit filter document types list.
    public interface IContributeAuditFilterDocumentTypes
    {
        /// <summary>
        /// Static abstract, so each implementing type supplies its keys with no instance.
        /// </summary>
        static abstract string[] AuditFilterDocumentTypeKeys { get; }
    }
}
