/*
 * Maps DeploymentHistory records, which store each deployment's project, channel, tenant,
 * environment and release names beside their ids, together with task state and timing.
 */
using System;
using Nevermore.Mapping;

namespace Octopus.Core.Model.Projects
{
    public class DeploymentHistoryMap : DocumentMap<DeploymentHistory>
    {
        /// <summary>
        /// A shared static instance for callers that need the map without building one.
        /// </summary>
        public static DeploymentHistoryMap Instance = new DeploymentHistoryMap();

        public DeploymentHistoryMap()
        {
            Column(m => m.DeploymentId);
            Column(m => m.DeploymentName);
            Column(m => m.ProjectId);
            Column(m => m.ProjectName);
            Column(m => m.ProjectSlug);
            Column(m => m.ChannelId);
            Column(m => m.ChannelName);
            // The tenant, start, completion, duration and deployer columns are nullable, so a
            // history row may lack a tenant, timings or a deployer.
            Column(m => m.TenantId).Nullable();
            Column(m => m.TenantName).Nullable();
            Column(m => m.EnvironmentId);
            Column(m => m.EnvironmentName);
            Column(m => m.ReleaseId);
            Column(m => m.ReleaseVersion);
            Column(m => m.TaskId);
            Column(m => m.TaskState);
            Column(m => m.Created);
            Column(m => m.QueueTime);
            Column(m => m.StartTime).Nullable();
            Column(m => m.CompletedTime).Nullable();
            Column(m => m.DurationSeconds).Nullable();
            Column(m => m.DeployedBy).Nullable();
            Column(m => m.SpaceId);
        }
    }
}
