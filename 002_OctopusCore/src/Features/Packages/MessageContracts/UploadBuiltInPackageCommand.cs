/*
 * Command uploading one package file into a space's built-in feed, answered by
 * UploadBuiltInPackageResponse. Besides the required space and file, a caller may set Replace,
 * OverwriteMode or neither.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Packages;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class UploadBuiltInPackageCommand : ICommand<UploadBuiltInPackageCommand, UploadBuiltInPackageResponse>, ISpaceScoped
    {
        protected UploadBuiltInPackageCommand()
        {
        }
     
        public UploadBuiltInPackageCommand(SpaceId spaceId, FileUploadRequest file)
        {
            SpaceId = spaceId;
            File = file;
        }
        
        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public FileUploadRequest File { get; set; } = null!;

        /// <summary>
        /// Both overwrite options are nullable and independent, and this type does not decide which
        /// one wins when both are set. BuiltInPackageProcessor acts on the OverwriteMode values
        /// FailIfExists, IgnoreIfExists and OverwriteExisting.
        /// </summary>
        [Optional]
        public bool? Replace { get; set; }

        [Optional]
        public OverwriteMode? OverwriteMode { get; set; }
    }
}
