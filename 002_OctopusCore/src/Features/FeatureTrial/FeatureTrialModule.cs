/*
 * Registers TrialRequester as the ITrialRequester service and has Autofac wrap each resolved
 * instance in SendTrialRequestedAnalyticsDecorator.
 */
using Autofac;

namespace Octopus.Core.Features.FeatureTrial;

public class FeatureTrialModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder
            .RegisterType<TrialRequester>()
            .As<ITrialRequester>();

        builder.RegisterDecorator<SendTrialRequestedAnalyticsDecorator, ITrialRequester>();
    }
}
