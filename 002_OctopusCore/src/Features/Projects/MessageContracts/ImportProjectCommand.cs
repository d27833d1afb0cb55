/*
 * Carries a request to import a project into a space from an import source, with the password held
 * as a sensitive value. Handling it yields an ImportProjectResponse.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    [MessageContract]
    public class ImportProjectCommand : ICommand<ImportProjectCommand, ImportProjectResponse>, ISpaceScoped
    {
        /// <summary>
        /// Parameterless constructor for deserialization. Properties stay null until set, and only
        /// the Required checks catch a missing value.
        /// </summary>
        protected ImportProjectCommand() { }

        public ImportProjectCommand(SpaceId spaceId,
                                    Resources.ProjectImportSource importSource,
                                    SensitiveValue password)
        {
            SpaceId = spaceId;
            ImportSource = importSource;
            Password = password;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        /// <summary>
        /// A null import source fails validation with this message instead of the default one.
        /// </summary>
        [Required(ErrorMessage = "The request data was not a valid structure")]
        public Resources.ProjectImportSource ImportSource { get; set; } = null!;
        [Required(ErrorMessage = "Please specify a valid password")]
        public SensitiveValue Password { get; set; } = null!;
    }
}
