/*
 * Fills a document's ProjectId, EnvironmentId and TenantId from its related document ids. For each
 * scope type it takes the single id whose type part maps to that scope. All three are cleared when
 * the id list is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Model
{
    public static class RelatedDocumentReferences
    {
        public static void DenormalizeSpecialRelatedDocumentReferences(this IReferenceRelatedDocuments rrd)
        {
            if (rrd == null)
                throw new ArgumentNullException(nameof(rrd));

            if (rrd.RelatedDocumentIds == null)
            {
                rrd.ProjectId = null;
                rrd.EnvironmentId = null;
                rrd.TenantId = null;
                return;
            }

            rrd.EnvironmentId = GetSingleGroupEntry(rrd.RelatedDocumentIds, PermissionScopeType.Environments);
            rrd.ProjectId = GetSingleGroupEntry(rrd.RelatedDocumentIds, PermissionScopeType.Projects);
            rrd.TenantId = GetSingleGroupEntry(rrd.RelatedDocumentIds, PermissionScopeType.Tenants);
        }

        /// <summary>
        /// An id counts for a group when it splits into a type part that converts to that scope
        /// type; ids that fail either step are skipped. SingleOrDefault returns null when none
        /// match and throws when two or more do. The catch turns that into null too, so one project
        /// id and two environment ids give a project id and a null environment id.
        /// </summary>
        static string GetSingleGroupEntry(IEnumerable<string> relatedDocumentIds, PermissionScopeType group)
        {
            try
            {
                return relatedDocumentIds.SingleOrDefault(id =>
                {
                    string typepart;
                    PermissionScopeType? scopetype;
                    return DocumentIdParser.TrySplit(id, out typepart, out _)
                           && (scopetype = PermissionScopeTypeConverter.TryConvertToScopeType(typepart)) != null
                           && scopetype.Value == group;
                });
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}
