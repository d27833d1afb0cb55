/*
 * Feature toggle for compliance policies with DefaultValue set to true. It adds a guard that
 * callers await to stop work when the toggle is off.
 */
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Model.Exceptions;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.CompliancePolicies;

public class CompliancePoliciesFeatureToggle : OctopusFeatureToggle
{
    public CompliancePoliciesFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }
    public override string Owner => "Modelling at Scale Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);

    public override string Slug => "compliance-policies";

    public override bool DefaultValue => true;

    /// <summary>
    /// A disabled toggle surfaces as EntityNotFoundException, so callers report the feature as not
    /// found instead of forbidden.
    /// </summary>
    public async Task ThrowWhenDisabled(CancellationToken cancellationToken)
    {   
        if (!await IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException("Compliance policies feature toggle is not enabled.");
        }
    }
}
