/*
 * Autofac module that adds the progression view action controller to the container.
 */
using Autofac;

namespace Octopus.Core.Features.Progression
{
    public class ProgressionModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // InstancePerDependency makes each resolve create a new controller instead of sharing
            // one.
            builder.RegisterType<ProgressionViewActionController>().AsSelf().InstancePerDependency();
        }
    }
}
