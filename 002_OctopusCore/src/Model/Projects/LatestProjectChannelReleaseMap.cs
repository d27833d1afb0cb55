/*
 * Projection map for LatestProjectChannelRelease, excluded from audit.
 */
using System;
using Nevermore.Mapping;

namespace Octopus.Core.Model.Projects
{
    [DocumentTypeAuditFilter(Enabled = false)]
    public class LatestProjectChannelReleaseMap : DocumentMap<LatestProjectChannelRelease>
    {
        public LatestProjectChannelReleaseMap()
        {
            // Marks the map as a projection rather than a stored document table, and Id is listed
            // explicitly as a column.
            IsProjection = true;

            Column(m => m.Id);
            Column(m => m.Version);
            Column(m => m.Assembled);
            Column(m => m.ProjectId);
            Column(m => m.ChannelId);
            Column(m => m.ProjectVariableSetSnapshotId);
            Column(m => m.ProjectDeploymentProcessSnapshotId);
        }
    }
}
