/*
 * Registers only ShouldNeverExecuteRestriction for DocumentTypeDocument, so this map defines no
 * permissions or scope properties for that type.
 */
using Octopus.Core.Model.Events;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class DocumentTypeDocumentRestriction : DocumentRestrictions<DocumentTypeDocument>
    {
        public DocumentTypeDocumentRestriction()
        {
            Add<ShouldNeverExecuteRestriction<DocumentTypeDocument>>();
        }
    }
}
