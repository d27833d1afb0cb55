/*
 * An Autofac module that registers the support request sending and support link services. Each one
 * is registered once per lifetime scope, so a scope shares one instance of each.
 */
using Autofac;
using Octopus.Core.Features.SupportRequests;
using Octopus.Core.Model.SupportRequests.Rules.WhenASupportRequestIsCreated;

namespace Octopus.Core.Model.SupportRequests
{
    public class SupportRequestsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<SendSupportRequestTaskService>().As<ISendSupportRequestTaskService>().InstancePerLifetimeScope();
            builder.RegisterType<SupportLinkRegistration>().As<ISupportLinkRegistration>().InstancePerLifetimeScope();
            builder.RegisterType<SupportLinkHttpClientFactory>().As<ISupportLinkHttpClientFactory>().InstancePerLifetimeScope();
            // The HTTP client factory depends on this token creator through its interface, so both
            // must be registered for the factory to resolve.
            builder.RegisterType<SupportLinkAuthTokenCreator>().As<ISupportLinkAuthTokenCreator>().InstancePerLifetimeScope();
        }
    }
}
