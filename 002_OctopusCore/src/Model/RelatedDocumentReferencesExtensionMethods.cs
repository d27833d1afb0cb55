/*
 * Derives a document's project, environment and tenant references from its list of related
 * document ids. Each id is split into a prefix, and the entry whose prefix matches a group,
 * compared case-insensitively, becomes that reference.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Extensions;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model
{
    public static class RelatedDocumentReferencesExtensionMethods
    {
        public static string GetSingleGroupEntry(IEnumerable<string> relatedDocumentIds, string documentTypePrefix)
        {
            // Ids that cannot be split, or that have an empty prefix, never match.
            return relatedDocumentIds.OnlyOrDefault(id =>
                DocumentIdParser.TrySplit(id, out var prefix, out _) && !prefix.IsNullOrEmpty() && prefix.Equals(documentTypePrefix, StringComparison.OrdinalIgnoreCase)
            );
        }

        public static void DenormalizeSpecialRelatedDocumentReferences(this IReferenceRelatedDocuments rrd)
        {
            if (rrd == null)
                throw new ArgumentNullException(nameof(rrd));

            // With no related ids, all three references are cleared to null.
            if (rrd.RelatedDocumentIds.IsNullOrEmpty())
            {
                rrd.ChangeSpecialRelatedDocumentReferences(null, null, null);
                return;
            }

            // The group prefixes used are projects, environments and tenants.
            rrd.ChangeSpecialRelatedDocumentReferences(
                GetSingleGroupEntry(rrd.RelatedDocumentIds, "projects").ToProjectId(),
                GetSingleGroupEntry(rrd.RelatedDocumentIds, "environments").ToDeploymentEnvironmentId(),
                GetSingleGroupEntry(rrd.RelatedDocumentIds, "tenants").ToTenantId()
            );
        }
    }
}
