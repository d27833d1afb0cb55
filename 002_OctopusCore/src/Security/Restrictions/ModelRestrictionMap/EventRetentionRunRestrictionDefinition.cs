/*
 * Limits access to EventRetentionRun documents, keyed by EventRetentionRunId, through the
 * builder's SystemAdministratorsOnly rule rather than through separate permissions for each
 * operation or through custom restrictions.
 */
using Octopus.Core.EventRetention.MessageContracts;
using Octopus.Core.Model.EventRetentionRun;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class EventRetentionRunRestrictionDefinition : SystemDocumentRestrictionDefinition<EventRetentionRun, EventRetentionRunId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<EventRetentionRun, EventRetentionRunId> restrictionBuilder)
        {
            return restrictionBuilder.SystemAdministratorsOnly();
        }
    }
}
