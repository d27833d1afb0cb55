/*
 * Contracts for updating the current user's onboarding record. The command identifies the record
 * by Id and carries the two dismissal dates as optional nullable values. The response wraps the
 * resulting UserOnboardingResource.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.UserOnboarding.MessageContracts
{
    [MessageContract]
    public class ModifyCurrentUserOnboardingCommand : ICommand<ModifyCurrentUserOnboardingCommand, ModifyCurrentUserOnboardingResponse>
    {
        /// <summary>
        /// Only Id is set here. Both dismissal dates start as null and are assigned through their
        /// properties when the caller has a value to send.
        /// </summary>
        public ModifyCurrentUserOnboardingCommand(UserOnboardingId id)
        {
            Id = id;
        }
        
        protected ModifyCurrentUserOnboardingCommand()
        {
        }

        [Required]
        public UserOnboardingId Id { get; set; } = null!;
        
        /// <summary>
        /// The date the user last dismissed the welcome dialog
        /// </summary>
        [Optional]
        public DateTimeOffset? WelcomeDialogDismissedDate { get; set; }
        
        /// <summary>
        /// The date the user last dismissed the target tag new concept callout
        /// </summary>
        [Optional]
        public DateTimeOffset? TargetTagNewConceptCalloutDismissedDate { get; set; }
    }
    
    [MessageContract]
    public class ModifyCurrentUserOnboardingResponse
    {
        protected ModifyCurrentUserOnboardingResponse()
        {
        }

        public ModifyCurrentUserOnboardingResponse(UserOnboardingResource userOnboardingResource)
        {
            UserOnboardingResource = userOnboardingResource;
        }

        /// <summary>
        /// This holds the same resource shape that CreateUserOnboardingResourceFromUserOnboarding
        /// produces, including its computed trial flag.
        /// </summary>
        [Required]
        public UserOnboardingResource UserOnboardingResource { get; set; } = null!;
    }
}
