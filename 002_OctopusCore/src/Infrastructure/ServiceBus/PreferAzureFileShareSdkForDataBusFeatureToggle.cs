/*
 * Feature toggle that is off by default and is read through the injected toggle source. The slug
 * identifies it, and it also declares an owner and a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.ServiceBus;

public class PreferAzureFileShareSdkForDataBusFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
{
    public override string Slug => "prefer-azure-file-share-sdk-for-databus";
    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
    public override bool DefaultValue => false;
}
