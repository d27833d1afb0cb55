/*
 * Maps tenant variables to storage columns for tenant, environment, template, owner and space.
 * RelatedDocumentId may be any length, and the RelatedDocuments collection is stored under the
 * name RelatedDocument.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.Variables
{
    public class TenantVariableMap : DocumentMap<TenantVariable>
    {
        public TenantVariableMap()
        {
            Column(m => m.TenantId);
            Column(m => m.EnvironmentId);
            Column(m => m.VariableTemplateId);
            Column(m => m.OwnerId);
            Column(m => m.RelatedDocumentId).WithMaxLength(int.MaxValue);
            Column(m => m.SpaceId);

            RelatedDocuments(m => m.RelatedDocuments, "RelatedDocument");
        }
    }
}
