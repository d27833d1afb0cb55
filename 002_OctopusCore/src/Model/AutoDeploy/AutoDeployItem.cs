/*
 * A pending automatic deployment, identified by its AutoDeployKey. KeyComparer treats two items as
 * equal whenever their keys are equal and ignores the release, deployment, space, machines and
 * triggers. This lets sets and dictionaries merge items that point at the same target. Machines
 * and ProjectTriggers start empty and are filled in after construction.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Projects.ProjectTrigger;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.AutoDeploy
{
    public class AutoDeployItem
    {
        public static IEqualityComparer<AutoDeployItem> KeyComparer { get; } = new KeyEqualityComparer();

        public AutoDeployItem(AutoDeployKey key, string releaseId, string deploymentId, string spaceId)
        {
            Key = key;
            ReleaseId = releaseId;
            DeploymentId = deploymentId;
            SpaceId = spaceId;
            Machines = new HashSet<AutoDeployMachine>();
            ProjectTriggers = new HashSet<Projects.ProjectTrigger.ProjectTrigger>();
        }
        
        /// <summary>
        /// Turns the string ids into typed ids before building the key. The spaceId string is still
        /// stored separately as SpaceId.
        /// </summary>
        public AutoDeployItem(string projectId, string environmentId, string tenantId, string releaseId, string deploymentId, string spaceId) :
            this(new AutoDeployKey(projectId.ToProjectId(), environmentId.ToDeploymentEnvironmentId(), tenantId.ToTenantId(), spaceId.ToSpaceId()), releaseId, deploymentId, spaceId)
        {
        }
        
        public AutoDeployKey Key { get; }
        public string ReleaseId { get; }
        public string DeploymentId { get; }
        public string SpaceId { get; }
        public ISet<AutoDeployMachine> Machines { get; }
        public ISet<Projects.ProjectTrigger.ProjectTrigger> ProjectTriggers { get; }
            
        sealed class KeyEqualityComparer : IEqualityComparer<AutoDeployItem>
        {
            public bool Equals(AutoDeployItem x, AutoDeployItem y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (ReferenceEquals(x, null)) return false;
                if (ReferenceEquals(y, null)) return false;
                // Items of different runtime types are never equal, even when their keys match.
                if (x.GetType() != y.GetType()) return false;
                // Relies on AutoDeployKey's own equality.
                return Equals(x.Key, y.Key);
            }

            public int GetHashCode(AutoDeployItem obj)
            {
                // An item with a null key hashes to 0.
                return obj.Key?.GetHashCode() ?? 0;
            }
        }
    }
}
