/*
 * Registers the onboarding cache as one instance per root lifetime scope, so stored true results
 * outlive single requests, and the resource mapper with Autofac's default per-dependency lifetime.
 */
using Autofac;
using Octopus.Core.Features.UserOnboarding.Mapping;

namespace Octopus.Core.Features.UserOnboarding
{
    public class OnboardingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<OnboardingActivityCache>().As<IOnboardingActivityCache>().InstancePerRootLifetimeScope();
            builder.RegisterType<CreateUserOnboardingResourceFromUserOnboarding>().As<ICreateUserOnboardingResourceFromUserOnboarding>();
        }
    }
}
