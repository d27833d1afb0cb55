/*
 * Command uploading a delta file for a built-in package, answered by
 * UploadBuiltInPackageDeltaResponse. It names the package and the base version the delta applies
 * to. It also offers the same optional Replace and OverwriteMode settings as the full upload
 * command.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Packages;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class UploadBuiltInPackageDeltaCommand : ICommand<UploadBuiltInPackageDeltaCommand, UploadBuiltInPackageDeltaResponse>, ISpaceScoped
    {
        protected UploadBuiltInPackageDeltaCommand()
        {
        }
        
        /// <summary>
        /// Arguments are stored unchecked, in the order space, package, base version, file.
        /// BaseVersion is a raw string, so its format is not validated here.
        /// </summary>
        public UploadBuiltInPackageDeltaCommand(SpaceId spaceId, PackageId packageId, string baseVersion, FileUploadRequest file)
        {
            SpaceId = spaceId;
            PackageId = packageId;
            BaseVersion = baseVersion;
            File = file;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public PackageId PackageId { get; set; } = null!;

        [Required]
        public string BaseVersion { get; set; } = null!;

        [Required]
        public FileUploadRequest File { get; set; } = null!;

        [Optional]
        public bool? Replace { get; set; }

        [Optional]
        public OverwriteMode? OverwriteMode { get; set; }
    }
}
