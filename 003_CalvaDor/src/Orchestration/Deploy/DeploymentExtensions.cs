/*
 * Collects the target roles of every enabled action that applies to a deployment. The release, its
 * channel, the environment, the release's process snapshot and any tenant are loaded within the
 * caller's transaction.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using CalvaDor.Orchestration.Tags;

namespace CalvaDor.Orchestration.Deploy
{
    public static class DeploymentExtensions
    {
        public static ReferenceCollection GetRolesInvolvedInDeployment(this Deployment deployment, IRelationalTransaction transaction)
        {
            var release = transaction.LoadRequired<Release>(deployment.ReleaseId);
            var channel = transaction.Load<Channel>(release.ChannelId);
            var environment = transaction.LoadRequired<DeploymentEnvironment>(deployment.EnvironmentId);
            var deploymentProcess = transaction.LoadRequired<DeploymentProcess>(release.ProjectDeploymentProcessSnapshotId);
            // A null or empty tenant id gives a null tenant, which the tag tester receives as it
            // is.
            var tenant = string.IsNullOrEmpty(deployment.TenantId) ? null : transaction.Load<Tenant>(deployment.TenantId);
            var tagTester = new TenantTagTester(tenant);

            // An action applies when it matches the environment, the channel and the tenant tags
            // and is not skipped; a null skip list reaches that check as null.
            var activeRoles = deploymentProcess.AllEnabledActions
                .Where(x => x.AppliesToScenario(environment.Id, channel.Id, tagTester, deployment.SkipActions?.ToArray()))
                .ToList()
                .SelectMany(x => deploymentProcess.GetTargetRoles(x.Id));
            return new ReferenceCollection(activeRoles);
        }
    }
}
