/*
 * Response to the paged identities request: a page of identity resources together with a server
 * URL, an external id and a count.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts
{
    [MessageContract]
    public class GetServiceAccountOidcIdentitiesResponseV1
    {
        protected GetServiceAccountOidcIdentitiesResponseV1()
        {
        }

        /// <summary>
        /// All four values are required and set here; the collection is held as given.
        /// </summary>
        public GetServiceAccountOidcIdentitiesResponseV1(
            string serverUrl,
            string externalId,
            IReadOnlyCollection<ServiceAccountOidcIdentityResource> oidcIdentities,
            int count)
        {
            ServerUrl = serverUrl;
            ExternalId = externalId;
            OidcIdentities = oidcIdentities;
            Count = count;
        }

        [Required]
        public string ServerUrl { get; set; }

        [Required]
        public string ExternalId { get; set; }

        [Required]
        public IReadOnlyCollection<ServiceAccountOidcIdentityResource> OidcIdentities { get; set; }

        /// <summary>
        /// Count is passed in separately from OidcIdentities, so it need not equal the number of
        /// items in this page.
        /// </summary>
        [Required]
        public int Count { get; set; }
    }
}
