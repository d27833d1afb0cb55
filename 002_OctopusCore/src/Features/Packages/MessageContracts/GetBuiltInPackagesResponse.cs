/*
 * Response wrapping the collection of built-in package resources for a GetBuiltInPackagesRequest.
 * The public constructor stores the collection as given; the protected one leaves it null.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class GetBuiltInPackagesResponse
    {
        protected GetBuiltInPackagesResponse()
        {
        }
        
        public GetBuiltInPackagesResponse(ResourceCollection<PackageFromBuiltInFeedResource> packages)
        {
            Packages = packages;
        }

        [Required]
        public ResourceCollection<PackageFromBuiltInFeedResource> Packages { get; set; } = null!;
    }
}
