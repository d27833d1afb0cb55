/*
 * Maps Artifact documents. Project, tenant and environment are nullable, while the server task id
 * and space id columns are required.
 */
using System;
using Nevermore.Mapping;

namespace Octopus.Core.Model.ServerTasks
{
    public class ArtifactMap : DocumentMap<Artifact>
    {
        public ArtifactMap()
        {
            Column(m => m.Filename);
            Column(m => m.Created);
            Column(m => m.ProjectId).Nullable();
            Column(m => m.TenantId).Nullable();
            Column(m => m.EnvironmentId).Nullable();
            Column(m => m.ServerTaskId);
            Column(m => m.SpaceId);
        }
    }
}
