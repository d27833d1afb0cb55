/*
 * Restricts AutoDeployQueueItem system documents to the builder's SystemRunnerOnly rule, with no
 * conventional per-action permissions.
 */
using Octopus.Core.Model.AutoDeployQueueItem;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class AutoDeployQueueItemRestrictionDefinition : SystemDocumentRestrictionDefinition<AutoDeployQueueItem, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<AutoDeployQueueItem, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemRunnerOnly();
        }
    }
}
