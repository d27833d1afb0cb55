/*
 * Request to test a set of tag strings against a list of tenant IDs in a space;
 * TestTenantTagResponse returns the results keyed by tenant ID.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class TestTenantTagRequest : IRequest<TestTenantTagRequest, TestTenantTagResponse>, ISpaceScoped
    {
        /// <summary>
        /// Both arrays default to empty rather than null, so a request built from the space ID
        /// alone carries no tenants and no tags until they are set.
        /// </summary>
        [Optional]
        public TenantId[] TenantIds { get; set; } = System.Array.Empty<TenantId>();

        [Optional]
        public string[] Tags { get; set; } = System.Array.Empty<string>();

        protected TestTenantTagRequest()
        {
        }

        public TestTenantTagRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;
    }
}
