/*
 * Plain data holder for a user's onboarding state as sent to clients. It holds the record id, a
 * trial flag and two nullable dismissal dates.
 */
using System;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.UserOnboarding.MessageContracts
{
    public class UserOnboardingResource
    {
        public UserOnboardingResource(UserOnboardingId id, bool isTrialInstance, DateTimeOffset? welcomeDialogDismissedDate, DateTimeOffset? targetTagNewConceptCalloutDismissedDate)
        {
            Id = id;
            // The onboarding record does not store this value. The mapper works it out from the
            // current licence each time it builds the resource.
            IsTrialInstance = isTrialInstance;
            WelcomeDialogDismissedDate = welcomeDialogDismissedDate;
            TargetTagNewConceptCalloutDismissedDate = targetTagNewConceptCalloutDismissedDate;
        }

        public UserOnboardingId Id { get; set; }
        public bool IsTrialInstance { get; set; }
        public DateTimeOffset? WelcomeDialogDismissedDate { get; set; }
        public DateTimeOffset? TargetTagNewConceptCalloutDismissedDate { get; set; }
    }
}
