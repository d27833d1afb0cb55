/*
 * Reply to GetAllVariablesRequest carrying the variable sets; the only constructor takes the
 * array, so every instance is built with one.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Variables.MessageContracts
{
    [MessageContract]
    public class GetAllVariablesResponse
    {
        public GetAllVariablesResponse(VariableSetResource[] variableSets)
        {
            VariableSets = variableSets;
        }
        
        [Required]
        public VariableSetResource[] VariableSets { get; set; }
    }
}
