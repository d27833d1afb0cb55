/*
 * A message contract asking for a new version of the template named by Slug on the given Git ref,
 * answered with a ProcessTemplateVersionResource. Version is a plain string here, so any parsing
 * of it happens elsewhere.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts
{
    [MessageContract]
    public class CreateProcessTemplateVersionCommand : ICommand<CreateProcessTemplateVersionCommand, ProcessTemplateVersionResource>
    {
        protected CreateProcessTemplateVersionCommand() { }
        public CreateProcessTemplateVersionCommand(string slug, GitUnknownRef gitRef, string version, bool isPreRelease)
        {
            Slug = slug;
            GitRef = gitRef;
            Version = version;
            IsPreRelease = isPreRelease;
        }

        [Required]
        public string Slug { get; set; } = null!;

        [Required]
        public GitUnknownRef? GitRef { get; set; }

        [Required]
        public string Version { get; set; } = null!;

        /// <summary>
        /// [Required] on a non-nullable bool always passes DataAnnotations validation, since false
        /// is a value and not null.
        /// </summary>
        [Required]
        public bool IsPreRelease { get; set; }
    }
}
