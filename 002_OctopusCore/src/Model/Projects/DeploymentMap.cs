/*
 * Maps Deployment documents to columns for environment, project, release, project group, channel,
 * tenant, task, deployer, target machines and space.
 */
using System;
using Nevermore.Mapping;
using Octopus.Core.Support.Projects;

namespace Octopus.Core.Model.Projects
{
    public class DeploymentMap : DocumentMap<Deployment>
    {
        public DeploymentMap()
        {
            Column(m => m.Name);
            Column(m => m.Created);
            Column(m => m.EnvironmentId);
            Column(m => m.ProjectId);
            Column(m => m.ReleaseId);
            Column(m => m.ProjectGroupId);
            Column(m => m.TaskId).Nullable();
            Column(m => m.ChannelId);
            Column(m => m.TenantId).Nullable();
            // DeployedBy is both capped at DocumentFieldKeys.MaxDeployedByLength and nullable;
            // TaskId and TenantId may also be null.
            Column(m => m.DeployedBy)
              .WithMaxLength(DocumentFieldKeys.MaxDeployedByLength)
              .Nullable();
            Column(m => m.DeployedToMachineIds);
            Column(m => m.SpaceId);
        }
    }
}
