/*
 * Marks DocumentTypeDocument as a model with no restriction rules of its own.
 */
using Octopus.Core.Model.Events;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DocumentTypeDocumentRestriction : IsNotARestrictableModel<DocumentTypeDocument>
{
}
