/*
 * Wraps the PackageSignatureResource produced for a delta signature request. The public
 * constructor sets it, while the protected one leaves it null.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class GetBuiltInPackageDeltaSignatureResponse
    {
        protected GetBuiltInPackageDeltaSignatureResponse() { }
        
        public GetBuiltInPackageDeltaSignatureResponse(PackageSignatureResource packageSignatureResource)
        {
            PackageSignatureResource = packageSignatureResource;
        }

        [Required]
        public PackageSignatureResource PackageSignatureResource { get; set; } = null!;
    }
}
