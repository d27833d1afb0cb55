/*
 * Reply to CreateReleaseDefectCommand, carrying the recorded defect as a DefectResource that is
 * supplied through the public constructor or the setter.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Releases.MessageContracts
{
    [MessageContract]
    public class CreateReleaseDefectResponse
    {
        protected CreateReleaseDefectResponse()
        {
        }

        public CreateReleaseDefectResponse(DefectResource defect)
        {
            Defect = defect;
        }

        [Required]
        public DefectResource Defect { get; set; }
    }
}
