/*
 * Autofac module that registers three validators as IResolvedUpdatedActionsValidator and two as
 * IUpdatedActionsValidator. Because several types share one service, a consumer can resolve each
 * service as a collection of all its registrations.
 */
using Autofac;
namespace Octopus.Core.Features.Projects.Updaters.UpdatedActionsValidators;

public class UpdatedActionsValidatorModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterType<VersioningStrategyValidator>().As<IResolvedUpdatedActionsValidator>();
        builder.RegisterType<ReleaseCreationSetupValidator>().As<IUpdatedActionsValidator>();
        builder.RegisterType<ChannelVersionRuleValidator>().As<IResolvedUpdatedActionsValidator>();
        builder.RegisterType<ChannelGitResourceRuleValidator>().As<IResolvedUpdatedActionsValidator>();
        builder.RegisterType<CreateDeprecatedActionsValidator>().As<IUpdatedActionsValidator>();
    }
}
