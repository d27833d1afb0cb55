/*
 * Registers the update validators with Autofac in two groups. IUpdatedActionsValidator checks run
 * on raw V1 actions, while IResolvedUpdatedActionsValidator checks run on actions after process
 * template expansion. Autofac supplies each group as a collection in registration order.
 */
using Autofac;

namespace Octopus.Core.Model.Projects.Updaters.UpdatedActionsValidators;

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
