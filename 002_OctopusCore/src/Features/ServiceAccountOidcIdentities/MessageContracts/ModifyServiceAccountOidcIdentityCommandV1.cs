/*
 * Command to change an existing OIDC identity of a service account, answered with an empty
 * ModifyServiceAccountOidcIdentityResponseV1.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts
{
    [MessageContract]
    public class ModifyServiceAccountOidcIdentityCommandV1
        : ICommand<ModifyServiceAccountOidcIdentityCommandV1, ModifyServiceAccountOidcIdentityResponseV1>, ISystemScoped
    {
        protected ModifyServiceAccountOidcIdentityCommandV1()
        {
        }

        /// <summary>
        /// Takes every required value; Audience is set afterwards through its public setter.
        /// </summary>
        public ModifyServiceAccountOidcIdentityCommandV1(
            UserId serviceAccountId, ServiceAccountOidcIdentityId id, string name, string issuer, string subject)
        {
            ServiceAccountId = serviceAccountId;
            Id = id;
            Name = name;
            Issuer = issuer;
            Subject = subject;
        }

        [Required]
        public UserId ServiceAccountId { get; set; }

        /// <summary>
        /// Id has a protected setter while ServiceAccountId is publicly settable, so after
        /// construction only the account can be reassigned from outside.
        /// </summary>
        [Required]
        public ServiceAccountOidcIdentityId Id { get; protected set; }

        /// <summary>
        /// Name, Issuer and Subject must each be 1 to 200 characters here, whereas the create
        /// command length-checks only Name.
        /// </summary>
        [Required, MinLength(1), MaxLength(200, ErrorMessage = "{0} must be less than {1} characters.")]
        public string Name { get; protected set; }

        [Required, MinLength(1), MaxLength(200, ErrorMessage = "{0} must be less than {1} characters.")]
        public string Issuer { get; protected set; }

        [Required, MinLength(1), MaxLength(200, ErrorMessage = "{0} must be less than {1} characters.")]
        public string Subject { get; protected set; }

        [Optional]
        public string Audience { get; set; }
    }
}
