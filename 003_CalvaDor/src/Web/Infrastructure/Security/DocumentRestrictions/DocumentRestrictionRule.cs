/*
 * Holds the restriction accessors for one document type and serves two consumers. Both the SQL
 * clause builder and the model validator are created once in the constructor from the same
 * accessor arrays. Callers either list the scope descriptions a permission can be restricted by,
 * validate a loaded model against the current principal, or get a SQL filtering clause for a set
 * of restricted grants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore.Mapping;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class DocumentRestrictionRule
    {
        private readonly PropertyRestrictionScope[] localAccessors;
        private readonly EnumerablePropertyRestrictionScope[] arrayAccessors;
        private readonly ForeignPropertyRestrictionScope[] remoteAccessors;
        private readonly RestrictionSqlClause restrictionSqlClause;
        private readonly RestrictionValidation restrictionValidation;

        public DocumentRestrictionRule(DocumentMap map, PropertyRestrictionScope[] localAccessors, EnumerablePropertyRestrictionScope[] arrayAccessors, ForeignPropertyRestrictionScope[] remoteAccessors)
        {
            this.localAccessors = localAccessors;
            this.arrayAccessors = arrayAccessors;
            this.remoteAccessors = remoteAccessors;
            this.restrictionSqlClause = new RestrictionSqlClause(map, localAccessors, arrayAccessors, remoteAccessors);
            this.restrictionValidation = new RestrictionValidation(map.Type, localAccessors, arrayAccessors, remoteAccessors);
        }
        
        public string[] GetPropertyNamesForPermission(Permission permission)
        {
            // The scope names that the permission supports decide which accessors count.
            IList<string> expected = PermissionInfo.GetSupportedRestrictions(permission);
            // Scope names are matched ignoring case. Local and remote accessors come first, then
            // array accessors, and each contributes its Description.
            var descriptiveNames = localAccessors.Concat(remoteAccessors).Where(p => expected.Contains(p.Scope, StringComparer.OrdinalIgnoreCase)).Select(p => p.Description)
                .Concat(arrayAccessors.Where(p => expected.Contains(p.Scope, StringComparer.OrdinalIgnoreCase)).Select(p => p.Description));
            // Distinct uses the default string comparison, so only descriptions that are
            // identical, including case, collapse into one.
            return descriptiveNames.Distinct().ToArray();
        }

        public void ValidateAuthorizedForModel(Permission permission, object model)
        {
            // Validation reads the ambient OctopusPrincipal.Current, so it needs a request with an
            // established principal.
            restrictionValidation.ValidateModel(OctopusPrincipal.Current, permission, model);
        }

        public string GetRestrictingClause(IList<RestrictedGrant> restrictions, Permission? permission)
        {
            return restrictionSqlClause.GetRestrictingClause(restrictions, permission);
        }
    }
}
