/*
 * Defines the command message that asks for a release to be created for a project in a space,
 * paired through ICommand with CreateReleaseCommandV1 as the request and CreateReleaseResponseV1
 * as the reply. The space id, space id-or-name and project name are required. The other properties
 * are optional inputs, set through their setters: package versions, git commit or ref, release
 * version, channel, package and git resource references, release notes, custom fields and two
 * behaviour flags.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Releases.MessageContracts
{
    [MessageContract]
    public class CreateReleaseCommandV1 : ISpaceScopedCreateCommand, ICommand<CreateReleaseCommandV1, CreateReleaseResponseV1>
    {
        /// <summary>
        /// Being protected, this parameterless constructor can only be called from this type or a
        /// derived one, so outside code must use the three-argument constructor.
        /// </summary>
        protected CreateReleaseCommandV1()
        {
        }

        /// <summary>
        /// Fills only the three required values; every optional property keeps its default until a
        /// caller assigns it.
        /// </summary>
        public CreateReleaseCommandV1(
            SpaceId spaceId,
            SpaceIdOrName spaceIdOrName,
            ProjectName projectName
            )
        {
            SpaceId = spaceId;
            SpaceIdOrName = spaceIdOrName;
            ProjectName = projectName;
        }

        [Required]
        public SpaceId SpaceId { get; set; }
        [Required(ErrorMessage = "Please specify the space the project is in.")]
        public SpaceIdOrName SpaceIdOrName { get; set; }
        [Required(ErrorMessage = "Please specify the project to create the release for.")]
        public ProjectName ProjectName { get; set; }

        /// <summary>
        /// The attribute's message describes this as one version applied to all packages of the
        /// release.
        /// </summary>
        [Optional(ErrorMessage = "Please specify the version number of all packages to use for this release.")]
        public string PackageVersion { get; set; }

        [Optional] 
        public string GitCommit { get; set; }

        [Optional]
        public GitUnknownRef GitRef { get; set; }
        
        [Optional] 
        public string ReleaseVersion { get; set; }
        
        [Optional] 
        public ChannelName ChannelName { get; set; }
        
        [Optional] 
        public ReferenceCollection Packages { get; set; }
        
        [Optional] 
        public ReferenceCollection GitResources { get; set; }
        
        [Optional] 
        public string ReleaseNotes { get; set; }
        
        /// <summary>
        /// Like IgnoreChannelRules below, this is a plain bool, so leaving it unset means false.
        /// </summary>
        [Optional] 
        public bool IgnoreIfAlreadyExists { get; set; }
        
        [Optional] 
        public bool IgnoreChannelRules { get; set; }

        [Optional] 
        public string PackagePrerelease { get; set; }

        /// <summary>
        /// Starts as an empty dictionary, so it is non-null unless a caller assigns null.
        /// </summary>
        [Optional]
        public Dictionary<string, string> CustomFields { get; set; } = new Dictionary<string, string>();
    }
}
