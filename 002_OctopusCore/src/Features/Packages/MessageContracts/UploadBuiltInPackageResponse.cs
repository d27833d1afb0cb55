/*
 * Full upload result with the same shape as the delta response: the package resource and whether
 * it was added.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class UploadBuiltInPackageResponse
    {
        protected UploadBuiltInPackageResponse()
        {
        }
        
        /// <summary>
        /// Both values are stored as passed; nothing here checks that package is non-null.
        /// </summary>
        public UploadBuiltInPackageResponse(PackageFromBuiltInFeedResource package, bool packageAdded)
        {
            Package = package;
            PackageAdded = packageAdded;
        }

        [Required]
        public PackageFromBuiltInFeedResource Package { get; set; } = null!;

        [Required]
        public bool PackageAdded { get; set; } = false;
    }
}
