/*
 * Domain error raised when a project template stops being shared with the current space; the
 * message names the template by the slug passed to the constructor.
 */
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Features.ProjectTemplates
{
    public class ProjectTemplateUnsharedException : DomainException
    {
        const string FormatMessage = "The project template '{0}' is no longer being shared with this space.";
        /// <summary>
        /// These sentences are public constants, so other code can add the release, snapshot or
        /// project-edit wording to the message.
        /// </summary>
        public const string ReleaseMessage = "Existing releases can still be deployed, but future releases can’t be deployed.";
        public const string RunbookSnapshotMessage = "Existing snapshots can still be run, but future snapshots can’t be run.";
        public const string ModifyProjectMessage = "Changes can't be made in this project.";

        public ProjectTemplateUnsharedException(string projectTemplateSlug)
            : base(string.Format(FormatMessage, projectTemplateSlug))
        {
        }
    }
}
