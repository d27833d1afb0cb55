/*
 * Reply carrying a single previewed variable set; the preview must be passed to the only
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Variables.MessageContracts
{
    [MessageContract]
    public class GetVariableSetPreviewResponse
    {
        public GetVariableSetPreviewResponse(VariableSetResource preview)
        {
            Preview = preview;
        }
        
        [Required]
        public VariableSetResource Preview { get; set; }
    }
}
