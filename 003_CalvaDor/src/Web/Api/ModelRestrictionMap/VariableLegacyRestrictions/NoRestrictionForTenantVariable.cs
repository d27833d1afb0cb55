/*
 * Places no restrictions on TenantVariable documents, yet still reports permissions: VariableView
 * first and VariableEdit for the three remaining slots. The Type property reports TenantVariable
 * as the document type.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;
using System;

namespace CalvaDor.Web.Api.ModelRestrictionMap.VariableLegacyRestrictions
{
    public class NoRestrictionForTenantVariable : NoRestrictions<TenantVariable>, IDocumentPermissions
    {
        public Permission[] GetPermissions()
        {
            return new[] { Permission.VariableView, Permission.VariableEdit, Permission.VariableEdit, Permission.VariableEdit };
        }

        public Type Type => typeof(TenantVariable);
    }
}
