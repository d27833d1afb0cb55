/*
 * Response to the library variable set modify command, wrapping the resulting resource. The public
 * constructor sets it, and the protected parameterless one leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.LibraryVariableSets;

namespace Octopus.Core.Features.LibraryVariableSets.MessageContracts
{
    [MessageContract] 
    public class ModifyLibraryVariableSetResponse
    {
        [Required]
        public LibraryVariableSetResource LibraryVariableSetResource { get; set; }

        protected ModifyLibraryVariableSetResponse()
        {
        }

        public ModifyLibraryVariableSetResponse(LibraryVariableSetResource libraryVariableSetResource)
        {
            LibraryVariableSetResource = libraryVariableSetResource;
        }
    }
}
