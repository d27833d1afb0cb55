/*
 * Response holding a flat array of tenant summaries, each tagged with the SpaceId it belongs to,
 * so one reply can mix tenants from several spaces.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[MessageContract]
public class GetAllTenantSummariesAcrossAllSpacesBffResponse
{
    public GetAllTenantSummariesAcrossAllSpacesBffResponse(TenantSummary[] tenants)
    {
        Tenants = tenants;
    }

    [Required]
    public TenantSummary[] Tenants { get; set; }

    /// <summary>
    /// This nested class is separate from the top-level TenantSummary in the same namespace, which
    /// holds only an id and a name.
    /// </summary>
    public class TenantSummary
    {
        public TenantSummary(string id, string name, string slug, string logo, SpaceId spaceId, bool isDisabled)
        {
            Id = id;
            Name = name;
            Slug = slug;
            Logo = logo;
            SpaceId = spaceId;
            IsDisabled = isDisabled;
        }

        /// <summary>
        /// Id is a plain string here, not a typed TenantId.
        /// </summary>
        [Required]
        public string Id { get; set; }

        [Required]
        public string Name { get; set; }

        [Required]
        public string Slug { get; set; }

        [Required]
        public string Logo { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public bool IsDisabled { get; set; }
    }
}
