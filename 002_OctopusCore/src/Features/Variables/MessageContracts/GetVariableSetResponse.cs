/*
 * Reply carrying the single variable set asked for by GetVariableSetRequest, supplied through the
 * sole constructor.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Variables.MessageContracts
{
    [MessageContract]
    public class GetVariableSetResponse
    {
        public GetVariableSetResponse(VariableSetResource variableSet)
        {
            VariableSet = variableSet;
        }
        
        [Required]
        public VariableSetResource VariableSet { get; set; }
    }
}
