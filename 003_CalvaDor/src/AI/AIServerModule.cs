/*
 * Autofac module that registers the AI chat and recovery agent services. The context factory,
 * analytics observer, conversation repository and recovery agent selector get a new instance on
 * each resolve. The proxy registration, HTTP client factory, token creator and token provider get
 * one instance per lifetime scope. Proxy configuration gets a single instance in the root scope.
 */
using Autofac;
using Octopus.AI;
using Octopus.AI.Features.RecoveryAgent;
using Octopus.Core.Features.AI;
using CalvaDor.Extensibility.HostServices.AI;

namespace CalvaDor.AI;

public class AIServerModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<AIChatContextFactory>().As<IAIChatContextFactory>().InstancePerDependency();
        // A new instance per resolve matters here, because RecoveryAgentAnalyticsObserver keeps
        // per-run state in its fields.
        builder.RegisterType<RecoveryAgentAnalyticsObserver>().As<IRecoveryAgentAnalyticsObserver>().InstancePerDependency();
        builder.RegisterType<RecoveryAgentConversationRepository>().As<IRecoveryAgentConversationRepository>().InstancePerDependency();

        // AI Proxy
        builder.RegisterType<AIProxyRegistration>().As<IAIProxyRegistration>().InstancePerLifetimeScope();
        builder.RegisterType<AIProxyHttpClientFactory>().As<IAIProxyHttpClientFactory>().InstancePerLifetimeScope();
        builder.RegisterType<AIProxyAuthTokenCreator>().As<IAIProxyAuthTokenCreator>().InstancePerLifetimeScope();

        builder.RegisterType<ServerAIProxyTokenProvider>().As<IAIProxyTokenProvider>().InstancePerLifetimeScope();

        builder.RegisterType<AIProxyConfiguration>().As<IAIProxyConfiguration>().InstancePerRootLifetimeScope();
        
        builder.RegisterType<RecoveryAgentSelector>().AsSelf().InstancePerDependency();
        
    }

}
