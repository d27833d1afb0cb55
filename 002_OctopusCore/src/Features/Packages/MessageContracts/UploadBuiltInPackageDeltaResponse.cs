/*
 * Delta upload result: the resulting package resource plus a flag saying whether it was added.
 * This is the same package-and-flag pair that BuiltInPackageProcessResult carries.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class UploadBuiltInPackageDeltaResponse
    {
        public UploadBuiltInPackageDeltaResponse(PackageFromBuiltInFeedResource package, bool packageAdded)
        {
            Package = package;
            PackageAdded = packageAdded;
        }

        protected UploadBuiltInPackageDeltaResponse()
        {
        }

        [Required]
        public PackageFromBuiltInFeedResource Package { get; set; } = null!;

        /// <summary>
        /// Defaults to false, so an instance built through the protected constructor reports no
        /// addition.
        /// </summary>
        [Required]
        public bool PackageAdded { get; set; } = false;
    }
}
