/*
 * Registers a single space-scoped GET route whose onboarding progress result comes entirely from a
 * custom action typed with the onboarding resource.
 */
using CalvaDor.Web.Api.Actions.Onboarding;
using CalvaDor.Web.Infrastructure;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.NancyModules
{
    public class UserOnboardingNancyModule : OctopusNancyModule
    {
        public UserOnboardingNancyModule() : base(RouteScoping.Space) 
        {
            Get["/useronboarding"] = () => this.CustomAction<OnboardingResource, OnboardingGetAction>().WithDescription("Gets information about how far the CalvaDor is towards having its first release deployed.");
        }
    }
}
