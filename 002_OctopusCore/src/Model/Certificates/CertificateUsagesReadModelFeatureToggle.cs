/*
 * Declares an instance-level feature toggle that reads its state through the injected toggle
 * source and sets a removal deadline from the shared significant-dates helper.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Model.Certificates;

public class CertificateUsagesReadModelFeatureToggle : InstanceFeatureToggle
{
    public CertificateUsagesReadModelFeatureToggle(IInstanceFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Productive Engineering Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2025);
}
