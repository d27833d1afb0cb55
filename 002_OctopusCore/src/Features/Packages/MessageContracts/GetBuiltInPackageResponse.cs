/*
 * Response holding the single PackageFromBuiltInFeedResource returned for a
 * GetBuiltInPackageRequest; Resource is null only when the protected constructor is used.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class GetBuiltInPackageResponse
    {
        protected GetBuiltInPackageResponse() { }

        public GetBuiltInPackageResponse(PackageFromBuiltInFeedResource resource)
        {
            Resource = resource;
        }

        [Required]
        public PackageFromBuiltInFeedResource Resource { get; set; } = null!;
    }
}
