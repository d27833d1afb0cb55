/*
 * Message that asks for build information to be stored for one package version in a space. It
 * carries the package id, the version and the build details, all marked Required. It also has two
 * optional settings, an overwrite mode and a replace switch, which the public constructor does not
 * set. They keep their defaults, null and false, unless a caller assigns them.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Packages;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.BuildInformation.MessageContracts
{
    [MessageContract]
    public class CreateBuildInformationCommand : ICommand<CreateBuildInformationCommand, CreateBuildInformationResponse>, ISpaceScoped
    {
        /// <summary>
        /// Note that the version comes before the package id in the parameter order, though the
        /// properties are set in the other order.
        /// </summary>
        public CreateBuildInformationCommand(SpaceId spaceId,
                                             string version,
                                             string packageId,
                                             OctopusBuildInformation octopusBuildInformation)
        {
            SpaceId = spaceId;
            PackageId = packageId;
            Version = version;
            OctopusBuildInformation = octopusBuildInformation;
        }

        protected CreateBuildInformationCommand()
        {
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public string PackageId { get; set; }

        [Required]
        public string Version { get; set; }

        [Required]
        public OctopusBuildInformation OctopusBuildInformation { get; set; }

        /// <summary>
        /// When this stays null, the command states no overwrite mode.
        /// </summary>
        [Optional]
        public OverwriteMode? OverwriteMode { get; set; }

        [Optional]
        public bool Replace { get; set; }
    }
}
