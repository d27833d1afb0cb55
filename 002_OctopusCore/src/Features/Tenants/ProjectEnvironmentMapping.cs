/*
 * Pairs a project id with an environment id as an immutable value whose equality depends on both
 * ids.
 */
using System;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Tenants
{
    public class ProjectEnvironmentMapping
    {
        public ProjectEnvironmentMapping(ProjectId projectId, DeploymentEnvironmentId environmentId)
        {
            ProjectId = projectId;
            EnvironmentId = environmentId;
        }

        public ProjectId ProjectId { get; }
        public DeploymentEnvironmentId EnvironmentId { get; }

        /// <summary>
        /// Null gives false; two mappings are equal only when both ids match. The hash combines the
        /// same two ids, so equal mappings hash alike and work as set or dictionary keys. The ==
        /// operator is not overloaded and still compares references.
        /// </summary>
        public bool Equals(ProjectEnvironmentMapping other)
        {
            return other != null && other.ProjectId == ProjectId && other.EnvironmentId == EnvironmentId;
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as ProjectEnvironmentMapping);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(ProjectId, EnvironmentId);
        }
    }
}
