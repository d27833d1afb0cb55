/*
 * Reply returning a variable set resource for a ModifyVariableSetCommand; the resource must be
 * given to the only constructor.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Variables.MessageContracts
{
    [MessageContract]
    public class ModifyVariableSetResponse
    {
        public ModifyVariableSetResponse(VariableSetResource variableSetResource)
        {
            VariableSetResource = variableSetResource;
        }
        
        [Required]
        public VariableSetResource VariableSetResource { get; set; }
    }
}
