/*
 * Registers SystemAdministratorsOnlyRestriction as the only restriction for a document type that
 * declares no scopes of its own.
 */
using Octopus.Data.Model;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class NoExplicitDocumentRestrictions<TDocument> : DocumentRestrictions<TDocument>, INoExplicitDocumentRestrictions
        where TDocument: class, IId
    {
        public NoExplicitDocumentRestrictions()
        {
            Add<SystemAdministratorsOnlyRestriction<TDocument>>();
        }
    }
}
