/*
 * Pairs every permission reported by the injected document permission sources with the scope
 * relationships of a single document restrictions object.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class PermissionScopeRelationshipsProvider
    {
        readonly IEnumerable<IDocumentPermissions> documentPermissions;
        readonly IDocumentRestrictions documentRestrictions;

        public PermissionScopeRelationshipsProvider(IEnumerable<IDocumentPermissions> documentPermissions, IDocumentRestrictions documentRestrictions)
        {
            this.documentPermissions = documentPermissions;
            this.documentRestrictions = documentRestrictions;
        }

        /// <summary>
        /// GetAllScopeRelationships is called once per source, and each permission from that source
        /// shares the resulting array. Example: a source with two permissions and restrictions
        /// scoped on Projects and Environments yields two tuples holding that same array.
        /// </summary>
        public IEnumerable<(Permission, PermissionScopeRelationship[])> GetPermissionsWithScopeRelationships()
        {
           return documentPermissions.SelectMany(r =>
           {
               var permissions = r.GetPermissions();
               var scopes = documentRestrictions.GetAllScopeRelationships();
               return permissions.Select(p => (p, scopes));
           });
        }
    }
}
