/*
 * Asks to change how many days pass before a signing key is rotated and before it is revoked, and
 * where its public key is hosted.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Configuration.Signing.MessageContracts
{
    [MessageContract]
    public class SetSigningKeyConfigurationCommand : ICommand<SetSigningKeyConfigurationCommand, SetSigningKeyConfigurationResponse>, ISystemScoped
    {
        protected SetSigningKeyConfigurationCommand() { }
        public SetSigningKeyConfigurationCommand(int expireAfterDays, int revokeAfterDays)
        {
            ExpireAfterDays = expireAfterDays;
            RevokeAfterDays = revokeAfterDays;
        }

        /// <summary>
        /// RangeAttribute fills {1} and {2} with its minimum and maximum, so a value of 0 or 400
        /// fails with "between 1 and 365 days".
        /// </summary>
        [Required]
        [Range(1, 365, ErrorMessage = "Signing key can only be rotated between {1} and {2} days")]
        public int ExpireAfterDays { get; set; }

        [Required]
        [Range(1, 365, ErrorMessage = "Signing key can only be revoked between {1} and {2} days")]
        public int RevokeAfterDays { get; set; }

        /// <summary>
        /// Defaults to Internal when the caller omits it; the handler also treats an explicit null
        /// as Internal.
        /// </summary>
        [Optional]
        public PublicKeyHostingLocation PublicKeyHostingLocation { get; set; } = PublicKeyHostingLocation.Internal;
    }
}
