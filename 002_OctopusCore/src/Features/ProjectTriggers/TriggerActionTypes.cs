/*
 * Converts between action-type enum values, the categories that group them, and the string
 * implementation names stored on trigger models. GetImplementationName and FromImplementationName
 * are exact inverses over six action types. Any value outside their cases throws
 * NotSupportedException. A null name also falls to the default case and throws.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Resources.Triggers;

namespace Octopus.Core.Features.ProjectTriggers
{
    public static class TriggerActionTypes
    {
        /// <summary>
        /// Each of the six action types falls in exactly one category: RunRunbook under Runbook,
        /// and the other five under Deployment. A new array is returned on each call.
        /// </summary>
        public static IReadOnlyList<TriggerActionType> ActionTypeForCategory(TriggerActionCategory category)
        {
            switch (category)
            {
                case TriggerActionCategory.Runbook:
                    return new[]
                    {
                        TriggerActionType.RunRunbook
                    };

                case TriggerActionCategory.Deployment:
                    return new[]
                    {
                        TriggerActionType.AutoDeploy,
                        TriggerActionType.CreateRelease,
                        TriggerActionType.DeployLatestRelease,
                        TriggerActionType.DeployNewRelease,
                        TriggerActionType.DeployLatestReleaseToEnvironment
                    };

                default:
                    throw new NotSupportedException($"Unhandled TriggerActionCategory: {category}"); 
            }
        }

        /// <summary>
        /// Each returned name equals the model class name that ModifyProjectTriggerCommandHandler
        /// maps to the same enum value. A new action type needs a case here and in
        /// FromImplementationName, or queries filtering on it will throw.
        /// </summary>
        public static string GetImplementationName(TriggerActionType triggerActionType)
        {
            switch (triggerActionType)
            {
                case TriggerActionType.AutoDeploy:
                    return "AutoDeployAction";

                case TriggerActionType.DeployLatestRelease:
                    return "DeployLatestReleaseAction";

                case TriggerActionType.DeployNewRelease:
                    return "DeployNewReleaseAction";

                case TriggerActionType.DeployLatestReleaseToEnvironment:
                    return "DeployLatestReleaseToEnvironmentAction";

                case TriggerActionType.RunRunbook:
                    return "RunRunbookAction";
                
                case TriggerActionType.CreateRelease:
                    return "CreateReleaseAction";

                default:
                    throw new NotSupportedException($"Unhandled TriggerActionType: {triggerActionType}"); 
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "autodeployaction" is not recognised and
        /// throws.
        /// </summary>
        public static TriggerActionType FromImplementationName(string implementationName)
        {
            switch (implementationName)
            {
                case "AutoDeployAction":
                    return TriggerActionType.AutoDeploy;
                case "DeployLatestReleaseAction":
                    return TriggerActionType.DeployLatestRelease;
                case "DeployNewReleaseAction":
                    return TriggerActionType.DeployNewRelease;
                case "DeployLatestReleaseToEnvironmentAction":
                    return TriggerActionType.DeployLatestReleaseToEnvironment;
                case "RunRunbookAction":
                    return TriggerActionType.RunRunbook;
                case "CreateReleaseAction":
                    return TriggerActionType.CreateRelease;
                default:
                    throw new NotSupportedException("Unhandled TriggerActionType implementation name: " + implementationName);
            }
        }
    }
}
