/*
 * Registers the health-check activities with Autofac when this module is loaded into a container.
 */
using Autofac;
using Octopus.Shared.Activities;

namespace CalvaDor.Tasks.Health
{
    public class HealthModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Resolvable only by the name "Health" as IActivity, with a new instance created on
            // every resolution.
            builder.RegisterType<HealthControllerActivity>().Named<IActivity>("Health").InstancePerDependency();
            // Resolvable by its concrete type or by any interface it implements.
            builder.RegisterType<LogSummaryActivity>().AsSelf().AsImplementedInterfaces();
            builder.RegisterType<CheckTentacleHealthActivity>().AsSelf().AsImplementedInterfaces();
        }
    }
}
