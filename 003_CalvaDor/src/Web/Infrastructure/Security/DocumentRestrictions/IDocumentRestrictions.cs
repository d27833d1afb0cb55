/*
 * Ties a document Type to an array of permission scope relationships and to a mutable list of
 * restriction registrations.
 */
using System;
using System.Collections.Generic;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public interface IDocumentRestrictions
    {
        Type Type { get; }
        PermissionScopeRelationship[] GetAllScopeRelationships();
        List<IRestrictionRegistration> RestrictionRegistrations { get; }
    }
}
