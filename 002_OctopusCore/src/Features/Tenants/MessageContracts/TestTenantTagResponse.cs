/*
 * Returns the outcome of TestTenantTagRequest as a map from tenant ID to TagTestResult.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class TestTenantTagResponse
    {
        /// <summary>
        /// Leaves TenantsWithMatchingTags null until it is assigned.
        /// </summary>
        protected TestTenantTagResponse()
        {
        }

        /// <summary>
        /// Stores the given dictionary reference as the result map.
        /// </summary>
        public TestTenantTagResponse(IDictionary<TenantId, TagTestResult> tenantsWithMatchingTags)
        {
            TenantsWithMatchingTags = tenantsWithMatchingTags;
        }

        [Required]
        public IDictionary<TenantId, TagTestResult> TenantsWithMatchingTags { get; set; } = null!;
    }
}
