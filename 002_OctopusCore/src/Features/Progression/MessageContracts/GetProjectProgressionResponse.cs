/*
 * Carries the progression resource returned for a project progression request, marked required so
 * a response always has one.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Progression.MessageContracts
{
    [MessageContract]
    public class GetProjectProgressionResponse
    {
        public GetProjectProgressionResponse(ProgressionResource progression)
        {
            Progression = progression;
        }

        [Required]
        public ProgressionResource Progression { get; set; }
    }
}
