/*
 * Registers OnboardingActivityCache as one container-wide IOnboardingActivityCache, so cached
 * onboarding flags persist across requests. It also defines the exception raised when a
 * space-specific partition is required but a system partition is found.
 */
using System;
using Autofac;

namespace CalvaDor.Web.Api.Actions.Onboarding
{
    public class OnboardingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<OnboardingActivityCache>()
                .As<IOnboardingActivityCache>()
                .SingleInstance();
        }
    }

    public class SpecificSpacePartitionTypeException : Exception
    {
        public SpecificSpacePartitionTypeException()
            : base("Expected a specific space partition, but found a system partition.")
        {
        }
    }
}
