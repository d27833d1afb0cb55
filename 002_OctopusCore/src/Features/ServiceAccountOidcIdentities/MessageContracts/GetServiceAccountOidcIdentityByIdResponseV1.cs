/*
 * Response describing one OIDC identity: its Id, owning service account, name, issuer and subject,
 * plus an optional audience.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts
{
    [MessageContract]
    public class GetServiceAccountOidcIdentityByIdResponseV1
    {
        protected GetServiceAccountOidcIdentityByIdResponseV1()
        {
        }

        /// <summary>
        /// Audience is not a constructor parameter; it stays null until it is set through its
        /// property.
        /// </summary>
        public GetServiceAccountOidcIdentityByIdResponseV1(ServiceAccountOidcIdentityId id, UserId serviceAccountId, string name, string issuer, string subject)
        {
            Id = id;
            ServiceAccountId = serviceAccountId;
            Name = name;
            Issuer = issuer;
            Subject = subject;
        }

        [Required]
        public ServiceAccountOidcIdentityId Id { get; set; }

        [Required]
        public UserId ServiceAccountId { get; set; }

        [Required]
        public string Name { get; set; }

        [Required]
        public string Issuer { get; set; }

        [Required]
        public string Subject { get; set; }

        /// <summary>
        /// Marked optional, unlike the other members, which are all required.
        /// </summary>
        [Optional]
        public string Audience { get; set; }
    }
}
