/*
 * Maps DeploymentProcess documents under the audit key deploymentprocess. It widens the id column
 * and stores related documents in a separate table.
 */
using System;
using Nevermore.Mapping;
using Octopus.Core.Support.Projects;

namespace Octopus.Core.Model.Projects
{
    [DocumentTypeAuditFilter(Key = "deploymentprocess")]
    public class DeploymentProcessMap : DocumentMap<DeploymentProcess>
    {
        public const int MaxLengthOverride = 150;
        public DeploymentProcessMap()
        {
            // Overrides the default id length so that ids up to MaxLengthOverride characters fit.
            IdColumn.MaxLength = MaxLengthOverride;

            Column(m => m.OwnerId);
            Column(m => m.IsFrozen);
            Column(m => m.Version);
            Column(m => m.RelatedDocumentIds);
            Column(m => m.SpaceId);

            // Related documents go to the table named by DocumentFieldKeys.RelatedDocumentTable,
            // in addition to the RelatedDocumentIds column above.
            RelatedDocuments(m => m.RelatedDocuments, DocumentFieldKeys.RelatedDocumentTable);
        }
    }
}
