/*
 * Command for changing a space's logo at system scope from uploaded files. Files starts as an
 * empty list, so a command built without uploads carries an empty collection rather than null,
 * unless Files is explicitly set to null.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces.MessageContracts
{
    [MessageContract]
    public class ModifySpaceLogoCommand : ICommand<ModifySpaceLogoCommand, ModifySpaceLogoResponse>, ISystemScoped
    {
        protected ModifySpaceLogoCommand() { }

        public ModifySpaceLogoCommand(SpaceId id)
        {
            Id = id;
        }

        [Required]
        public SpaceId Id { get; set; }

        [Optional]
        public IList<FileUploadRequest> Files { get; set; } = new List<FileUploadRequest>();
    }

    [MessageContract]
    public class ModifySpaceLogoResponse
    {
        public ModifySpaceLogoResponse() { }
    }
}
