/*
 * Gathers the environment, tenant and model IDs that a project trigger refers to, chosen by the
 * trigger's action type. Each case reads a different place: the machine filter for auto-deploy, or
 * the action object for the other types. It returns null when the model is null, when the action
 * type matches no case, or when the expected filter or action subtype is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Resources.Triggers;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public static class ModelLoadTimeIdsGetter
    {
        public static ModelLoadTimeIds ModelLoadTimeData(ProjectTrigger model)
        {
            // A null model makes the switch value null, no case matches, and control reaches the
            // final return null.
            switch (model?.Action.ActionType)
            {
                // Auto-deploy fills only EnvironmentIds, so ModelId and TenantIds keep whatever
                // defaults ModelLoadTimeIds gives them.
                case TriggerActionType.AutoDeploy:
                    if (model.Filter is MachineFilter machineFilter)
                    {
                        return new ModelLoadTimeIds
                        {
                            EnvironmentIds = machineFilter.EnvironmentIds.ToList()
                        };
                    }
                    break;
                case TriggerActionType.DeployLatestRelease:
                    if (model.Action is DeployLatestReleaseAction deployLatestReleaseAction)
                    {
                        // ToList builds a new list, so appending the destination does not change
                        // the action's own SourceEnvironmentIds.
                        var sourceAndDestinationEnvironmentIds =
                            deployLatestReleaseAction.SourceEnvironmentIds
                                .ToList();

                        // For example, sources [E1, E2] with destination E3 give [E1, E2, E3].
                        // This case does not set ModelId.
                        sourceAndDestinationEnvironmentIds.Add(deployLatestReleaseAction.DestinationEnvironmentId);
                        return new ModelLoadTimeIds
                        {
                            TenantIds = deployLatestReleaseAction.TenantIds.ToList(),
                            EnvironmentIds = sourceAndDestinationEnvironmentIds
                        };
                    }
                    break;
                // Only this case and RunRunbook set ModelId. The single target environment is
                // wrapped in a one-element list.
                case TriggerActionType.DeployNewRelease:
                    if (model.Action is DeployNewReleaseAction deployNewReleaseAction)
                    {
                        return new ModelLoadTimeIds
                        {
                            ModelId = model.Id,
                            TenantIds = deployNewReleaseAction.TenantIds.ToList(),
                            EnvironmentIds = new List<DeploymentEnvironmentId>
                            {
                                deployNewReleaseAction.EnvironmentId
                            }
                        };
                    }
                    break;
                case TriggerActionType.RunRunbook:
                    if (model.Action is RunRunbookAction runRunbookAction)
                    {
                        return new ModelLoadTimeIds
                        {
                            ModelId = model.Id,
                            TenantIds = runRunbookAction.TenantIds.ToList(),
                            EnvironmentIds = runRunbookAction.EnvironmentIds == null
                                ? new List<DeploymentEnvironmentId>()
                                : runRunbookAction.EnvironmentIds
                                    .ToList()
                        };
                    }
                    break;
            }

            return null;
        }
    }
}
