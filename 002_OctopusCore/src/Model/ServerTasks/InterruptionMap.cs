/*
 * Maps Interruption documents with columns for title, status, related documents, responsible
 * teams, project, environment, task and space. Only TenantId is nullable, so untenanted
 * interruptions can be stored.
 */
using System;
using Nevermore.Mapping;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Model.ServerTasks
{
    public class InterruptionMap : DocumentMap<Interruption>
    {
        public InterruptionMap()
        {
            Column(m => m.Created);
            Column(m => m.Title);
            Column(m => m.Status);
            Column(m => m.RelatedDocumentIds);
            Column(m => m.ResponsibleTeamIds);
            Column(m => m.ProjectId);
            Column(m => m.TenantId).Nullable();
            Column(m => m.EnvironmentId);
            Column(m => m.TaskId);
            Column(m => m.SpaceId);
        }
    }
}
