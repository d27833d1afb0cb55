/*
 * Reply to CreateReleaseCommandV1, giving the identifier of the created release and its version
 * string.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Releases.MessageContracts
{
    [MessageContract]
    public class CreateReleaseResponseV1
    {
        protected CreateReleaseResponseV1()
        {
        }

        /// <summary>
        /// Both values are marked required, and this constructor supplies them together.
        /// </summary>
        public CreateReleaseResponseV1(ReleaseId releaseId, string releaseVersion)
        {
            ReleaseId = releaseId;
            ReleaseVersion = releaseVersion;
        }

        [Required]
        public ReleaseId ReleaseId { get; set; }

        [Required]
        public string ReleaseVersion { get; set; }
    }
}
