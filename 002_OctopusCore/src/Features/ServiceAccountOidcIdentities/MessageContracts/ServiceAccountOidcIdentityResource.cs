/*
 * Describes one OIDC identity as it appears in the paged list response: its id, owning service
 * account, name, issuer, subject and audience.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts
{
    public class ServiceAccountOidcIdentityResource
    {
        /// <summary>
        /// This is the only constructor and it sets all six properties, audience included; there is
        /// no parameterless constructor.
        /// </summary>
        public ServiceAccountOidcIdentityResource(ServiceAccountOidcIdentityId id, UserId serviceAccountId, string name,
            string issuer, string subject, string audience)
        {
            Id = id;
            ServiceAccountId = serviceAccountId;
            Name = name;
            Issuer = issuer;
            Subject = subject;
            Audience = audience;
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

        [Optional]
        public string Audience { get; set; }
    }
}
