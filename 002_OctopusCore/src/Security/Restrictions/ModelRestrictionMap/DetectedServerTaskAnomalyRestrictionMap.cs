/*
 * Keeps detected server task anomalies in a space out of users' hands. View, edit, create and
 * delete are each limited to the system, with no scoping.
 */
using Octopus.Core.Features.ExecutionAnomalyDetection.MessageContracts;
using Octopus.Core.Model.ExecutionAnomalyDetection;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DetectedServerTaskAnomalyRestrictionMap : SpaceDocumentRestrictionDefinition<DetectedServerTaskAnomaly, DetectedServerTaskAnomalyId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DetectedServerTaskAnomaly, DetectedServerTaskAnomalyId> restrictionBuilder)
    {
        // Since every action is system-only, no permission grants a user access. NotScoped
        // therefore needs no field selector from the anomaly.
        return restrictionBuilder
            .AddConventionalRestriction(
                conventions => conventions.OnlySystemCanView().OnlySystemCanEdit().OnlySystemCanCreate().OnlySystemCanDelete(),
                scoping => scoping.NotScoped());
    }
}
