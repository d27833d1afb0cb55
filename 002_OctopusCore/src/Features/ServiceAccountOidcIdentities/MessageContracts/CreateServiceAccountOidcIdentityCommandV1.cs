/*
 * Command carrying what is needed to create an OIDC identity for a service account, answered with
 * CreateServiceAccountOidcIdentityResponseV1.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts
{
    [MessageContract]
    public class CreateServiceAccountOidcIdentityCommandV1
        : ICommand<CreateServiceAccountOidcIdentityCommandV1, CreateServiceAccountOidcIdentityResponseV1>, ISystemScoped
    {
        /// <summary>
        /// Protected, so ordinary callers must use the constructor that sets every required value.
        /// </summary>
        protected CreateServiceAccountOidcIdentityCommandV1()
        {
        }

        public CreateServiceAccountOidcIdentityCommandV1(UserId serviceAccountId, string name, string issuer, string subject)
        {
            ServiceAccountId = serviceAccountId;
            Name = name;
            Issuer = issuer;
            Subject = subject;
        }

        [Required]
        public UserId ServiceAccountId { get; protected set; }

        /// <summary>
        /// Name must be 1 to 200 characters; the message fills {0} with the member name and {1}
        /// with 200.
        /// </summary>
        [Required, MinLength(1), MaxLength(200, ErrorMessage = "{0} must be less than {1} characters.")]
        public string Name { get; protected set; }

        [Required]
        public string Issuer { get; protected set; }

        [Required]
        public string Subject { get; protected set; }

        /// <summary>
        /// Optional and publicly settable, so it is supplied after construction rather than through
        /// the constructor.
        /// </summary>
        [Optional]
        public string Audience { get; set; }
    }
}
