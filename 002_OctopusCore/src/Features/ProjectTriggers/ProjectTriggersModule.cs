/*
 * Autofac module that registers the trigger validation runner as itself, and registers the feed
 * filter polyfill and the trigger resource creator against their interfaces, so these resolve for
 * the command handler.
 */
using Autofac;
using Octopus.Core.Features.ProjectTriggers.Mapping;
using Octopus.Core.Features.ProjectTriggers.Validation;

namespace Octopus.Core.Features.ProjectTriggers
{
    public class ProjectTriggersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<TriggerCommandValidationRunner>().AsSelf();
            builder.RegisterType<FeedFilterPolyfill>().As<IFeedFilterPolyfill>();

            builder.RegisterType<CreateProjectTriggerResourceFromProjectTrigger>().As<ICreateProjectTriggerResourceFromProjectTrigger>();
        }
    }
}
