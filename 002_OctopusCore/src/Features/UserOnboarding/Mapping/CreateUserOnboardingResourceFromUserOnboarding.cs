/*
 * Maps a stored user onboarding record to the resource sent to clients. It copies the id and both
 * dismissal dates, and adds a trial flag read from the current licence at mapping time.
 */
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.UserOnboarding.MessageContracts;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Features.UserOnboarding.Mapping
{
    class CreateUserOnboardingResourceFromUserOnboarding : ICreateUserOnboardingResourceFromUserOnboarding
    {
        readonly ILicenseRepository licenseRepository;

        public CreateUserOnboardingResourceFromUserOnboarding(ILicenseRepository licenseRepository)
        {
            this.licenseRepository = licenseRepository;
        }
        
        public UserOnboardingResource Create(Model.Users.UserOnboarding source)
        {
            // Because && short-circuits, IsTrial is only called when a licence key was found. With
            // no readable key the instance counts as not trial. The second out value is discarded.
            var isTrialInstance = licenseRepository.TryGetCurrentLicenseKey(out var licenseKey, out _) && licenseKey.IsTrial();
            return new UserOnboardingResource(source.Id, isTrialInstance, source.WelcomeDialogDismissedDate, source.TargetTagNewConceptCalloutDismissedDate);
        }
    }
}
