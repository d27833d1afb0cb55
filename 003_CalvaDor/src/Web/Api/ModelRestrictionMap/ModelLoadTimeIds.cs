/*
 * Pulls the environment and tenant ids out of a project trigger so that a later check can compare
 * the stored trigger with the edited one. ModelLoadTimeIdsGetter chooses which ids to read by the
 * trigger's action type. ProjectTriggerEnvironmentsRestriction names this getter as the type
 * argument of its RestrictionDataModificationStore.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects.ProjectTrigger;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    /// <summary>
    /// The constructor starts both lists empty, so an instance built without an initializer exposes
    /// no null list. ModelId is set only for DeployNewRelease triggers.
    /// </summary>
    public class ModelLoadTimeIds
    {
        public ModelLoadTimeIds()
        {
            EnvironmentIds = new List<string>();
            TenantIds = new List<string>();
        }
        public string ModelId { get; set; }
        public List<string> EnvironmentIds { get; set; }
        public List<string> TenantIds { get; set; }
    }

    public class ModelLoadTimeIdsGetter : IRestrictionDataGetter<ProjectTrigger, ModelLoadTimeIds>
    {
        public ModelLoadTimeIds FetchData(ProjectTrigger model)
        {
            // The null-conditional turns a null model into a null action type, which falls to
            // default and returns null.
            switch (model?.Action.ActionType)
            {
                case Octopus.Core.Resources.Triggers.TriggerActionType.AutoDeploy:

                    // AutoDeploy records only the filter's environment ids. A filter of any other
                    // type breaks out of the switch and returns null.
                    if (model.Filter is MachineFilter filter)
                    {
                        return new ModelLoadTimeIds
                        {
                            EnvironmentIds = filter.EnvironmentIds.ToList()
                        };
                    }

                    break;
                case Octopus.Core.Resources.Triggers.TriggerActionType.DeployLatestRelease:
                    if (model.Action is DeployLatestReleaseAction latestReleaseAndPromoteAction)
                    {
                        // For example, source Environments-1 and destination Environments-2 give
                        // EnvironmentIds [Environments-1, Environments-2], and ModelId stays null.
                        return new ModelLoadTimeIds
                        {
                            TenantIds = latestReleaseAndPromoteAction.TenantIds.ToList(),
                            EnvironmentIds = new List<string> { latestReleaseAndPromoteAction.SourceEnvironmentId, latestReleaseAndPromoteAction.DestinationEnvironmentId }
                        };
                    }
                    break;
                case Octopus.Core.Resources.Triggers.TriggerActionType.DeployNewRelease:
                    if (model.Action is DeployNewReleaseAction newReleaseAction)
                    {
                        return new ModelLoadTimeIds
                        {
                            ModelId = model.Id,
                            TenantIds = newReleaseAction.TenantIds.ToList(),
                            EnvironmentIds = new List<string> { newReleaseAction.EnvironmentId}
                        };
                    }
                    break;
                default:
                    return null;
            }

            return null;
        }
    }
}
