/*
 * Narrows ProjectTrigger queries by action. Each enum value is turned into the string
 * implementation name that the model stores in TriggerActionType, using TriggerActionTypes. Each
 * method returns the query unchanged when its argument is null, so optional filters can be chained
 * freely.
 */
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Triggers;

namespace Octopus.Core.Features.ProjectTriggers
{
    public static class ProjectTriggersQueryBuilderExtensionMethods
    {
        public static IQueryable<ProjectTrigger> FilterModelsByTriggerActionType(
            this IQueryable<ProjectTrigger> query,
            TriggerActionType? triggerActionType)
        {
            if (!triggerActionType.HasValue)
                return query;
            // The name is resolved before the lambda, so the expression compares against a
            // captured string. An unmapped value throws NotSupportedException before any query
            // runs.
            var type = TriggerActionTypes.GetImplementationName(triggerActionType.Value);
            return query.Where(t => t.TriggerActionType == type);
        }

        public static IQueryable<ProjectTrigger> FilterModelsExcludingTriggerActionType(
            this IQueryable<ProjectTrigger> query,
            TriggerActionType? triggerActionType)
        {
            if (!triggerActionType.HasValue)
                return query;
            // The same resolution as the inclusive filter, but this keeps every trigger whose
            // action is of any other kind.
            var type = TriggerActionTypes.GetImplementationName(triggerActionType.Value);
            return query.Where(t => t.TriggerActionType != type);
        }

        public static IQueryable<ProjectTrigger> FilterModelsByTriggerActionCategory(
            this IQueryable<ProjectTrigger> query,
            TriggerActionCategory? triggerActionCategory)
        {
            if (!triggerActionCategory.HasValue)
                return query;
            // A category expands to several names, for example Deployment to five and Runbook to
            // one, "RunRunbookAction". The query keeps triggers whose stored name is in that set.
            var triggerTypesForCategory = TriggerActionTypes.ActionTypeForCategory(triggerActionCategory.Value)
                .Select(TriggerActionTypes.GetImplementationName);

            return query.Where(t => triggerTypesForCategory.Contains(t.TriggerActionType));
        }
    }
}
