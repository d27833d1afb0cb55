/*
 * Autofac module registering the tag services. TagTesterFactory is shared within each lifetime
 * scope and resolves as itself or as BaseTagTesterFactory. The others use Autofac's default of a
 * new instance per resolution.
 */
using Autofac;
using Octopus.Core.Features.TagSets;
using Octopus.Variables;

namespace Octopus.Core.Features.Tags
{
    public class TagSetsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<TagTesterFactory>().AsSelf().As<BaseTagTesterFactory>().InstancePerLifetimeScope();
            builder.RegisterType<TagUsageService>().As<ITagUsageService>();
            builder.RegisterType<TagAssignmentValidator>().As<ITagAssignmentValidator>();
            builder.RegisterType<TagsLoader>().AsSelf();
            builder.RegisterType<TargetTagSetValidator>().As<ITargetTagSetValidator>();
        }
    }
}
