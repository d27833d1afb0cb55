/*
 * Auto-deploy criterion that lets a machine receive an item's release unless it already has it.
 * Trigger actions asking to redeploy pass immediately; otherwise a query finds the latest
 * successful deployment involving the machine for each environment, project and tenant
 * combination, and the item fails only if one of those matches its release, project, environment
 * and tenant, in which case the reason is logged.
 */
using System;
using System.Data;
using System.Linq;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Resources.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Web.Infrastructure;
using Nevermore;
using CommandParameterValues = Nevermore.CommandParameterValues;

namespace CalvaDor.Schedules.AutoDeployments.Criteria
{
    public class MachineEligibleForReleaseCriteria : AutoDeployCriteria
    {
        readonly IOctopusRelationalStore store;

        public MachineEligibleForReleaseCriteria(ILog log, IOctopusRelationalStore store) : base(log)
        {
            this.store = store;
        }

        public override bool MeetsCriteria(AutoDeployMachine autoDeployMachine, AutoDeployItem autoDeployItem)
        {
            // Triggers whose action is not an AutoDeployAction are dropped; the sequence is lazy
            // and only walked by the Any below.
            var triggers = autoDeployItem.ProjectTriggers.Select(trigger => trigger.Action as AutoDeployAction).Where(action => action != null);
            // A single redeploy flag short-circuits the check, so no database query runs.
            if (triggers.Any(action => action.ShouldRedeployWhenMachineHasBeenDeployedTo))
            {
                return true;
            }

            if (ReleaseIsNotCurrentForMachine(autoDeployMachine.DeploymentTarget, autoDeployItem))
            {
                return true;
            }

            LogFailedMatch(autoDeployMachine, autoDeployItem,
                "the release is already current for the machine");
            return false;
        }

        bool ReleaseIsNotCurrentForMachine(DeploymentTarget deploymentTarget, AutoDeployItem autoDeployItem)
        {
            var releaseId = autoDeployItem.ReleaseId;
            var environmentId = autoDeployItem.Key.EnvironmentId;
            var tenantId = autoDeployItem.Key.TenantId;

            // A missing release id throws instead of simply failing the criterion.
            if (releaseId == null)
            {
                throw new Exception($"Machine ({deploymentTarget.Name}) cannot process an empty release id.");
            }

            var paramiters = new CommandParameterValues
            {
                {"machineId", deploymentTarget.Id}
            };
            paramiters.CommandType = CommandType.StoredProcedure;
            
            using (var transaction = store.BeginTransaction())
            {
                // The inner select joins each deployment to this machine and to its
                // DeploySucceeded events, numbering rows per environment, project and tenant by
                // event time, newest first; Rank = 1 keeps the latest successful deployment for
                // each combination, with null tenants grouped together.
                const string query = @"
                SELECT
                    d.Id,
                    d.ReleaseId,
                    d.ProjectId,
                    d.EnvironmentId,
                    d.TenantId,
                    d.SpaceId,
                    d.MachineId
                FROM (
                    SELECT 
                    [Deployment].*, 
                    [DeploymentRelatedMachine].MachineId, 
                    ROW_NUMBER() OVER (PARTITION BY [Deployment].EnvironmentId, [Deployment].ProjectId, [Deployment].TenantId ORDER BY [Event].[Occurred] DESC) AS [Rank]
                    FROM [Deployment]
                    INNER JOIN [DeploymentRelatedMachine]
                        ON [Deployment].Id = [DeploymentRelatedMachine].DeploymentId
                    INNER JOIN [EventRelatedDocument]
                        ON [EventRelatedDocument].RelatedDocumentId = [Deployment].Id
                    INNER JOIN [Event]
                        ON [Event].Id = [EventRelatedDocument].EventId
                    WHERE [Event].Category = @eventCategory
                    AND [Deployment].[SpaceId] = @spaceId AND [DeploymentRelatedMachine].MachineId = @deploymentTargetId
                ) d
                WHERE [Rank] = 1";

                var deployments = transaction.ExecuteReader<LatestSuccessfulDeploymentToMachine>(query,
                        new CommandParameterValues(new
                        {
                            eventCategory = EventCategory.DeploySucceeded,
                            spaceId = deploymentTarget.SpaceId,
                            deploymentTargetId = deploymentTarget.Id
                        }))
                    .ToList();
                    

                // String equality treats two null tenant ids as equal, so untenanted items match
                // untenanted deployments. Example: if the newest success for Env-1 and Proj-1 with
                // no tenant used Release-2, an item for Release-2 returns false and one for
                // Release-3 returns true.
                return !deployments.Any(deployment =>
                    deployment.ReleaseId == releaseId && deployment.ProjectId == autoDeployItem.Key.ProjectId &&
                    deployment.EnvironmentId == environmentId && deployment.TenantId == tenantId);
            }
        }
    }
}
