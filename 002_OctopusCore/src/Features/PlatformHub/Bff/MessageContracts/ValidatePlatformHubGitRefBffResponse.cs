/*
 * Describes the result of validating a Platform Hub Git reference. It carries a required result
 * type, and optionally the validated reference and a message.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.PlatformHub.Bff.MessageContracts
{
    [MessageContract]
    public class ValidatePlatformHubGitRefBffResponse
    {
        public ValidatePlatformHubGitRefBffResponse(ValidatePlatformHubGitRefBffResponseType type)
        {
            Type = type;
        }
        
        [Required]
        public ValidatePlatformHubGitRefBffResponseType Type { get; set; }

        /// <summary>
        /// The constructor sets only Type, so GitRef and Message stay null unless a caller assigns
        /// them.
        /// </summary>
        [Optional]
        public ValidatedGitReferenceResource? GitRef { get; set; }

        [Optional]
        public string? Message { get; set; }
    }
}
