/*
 * Command contract that sets a space's logo from one required FileUploadRequest and names the
 * space by a required SpaceId. Unlike ModifySpaceLogoCommand, it is not marked ISystemScoped, and
 * its response carries no data.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces.MessageContracts
{
    [MessageContract]
    public class SetSpaceLogoCommand : ICommand<SetSpaceLogoCommand, SetSpaceLogoResponse>
    {
        protected SetSpaceLogoCommand() { }

        public SetSpaceLogoCommand(SpaceId id, FileUploadRequest logo)
        {
            Id = id;
            Logo = logo;
        }

        [Required]
        public SpaceId Id { get; set; }

        [Required]
        public FileUploadRequest Logo { get; set; }
    }

    [MessageContract]
    public class SetSpaceLogoResponse
    {
        public SetSpaceLogoResponse() { }
    }
}
