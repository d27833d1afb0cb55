/*
 * Domain exception for a step whose process template is no longer shared with the consuming space.
 * The loader throws it from its share check and catches it to record an Unshared entry.
 */
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Features.ProcessTemplates
{
    public class ProcessTemplateUnsharedException : DomainException
    {
        /// <summary>
        /// Placeholder {0} takes the template slug and {1} the step name, matching the
        /// constructor's argument order.
        /// </summary>
        const string FormatMessage = "The process template '{0}' used in step '{1}' is no longer being shared with this space.";
        /// <summary>
        /// These three public messages are not used in this class, so callers can append whichever
        /// fits their context.
        /// </summary>
        public const string ReleaseMessage = "Existing releases can still be deployed, but future releases can’t be deployed unless the template is removed from the process.";
        public const string RunbookSnapshotMessage = "Existing snapshots can still be run, but future snapshots can’t be run unless the template is removed from the process.";
        public const string ModifyProjectMessage = "To make changes in this project, remove the template from the process.";

        public ProcessTemplateUnsharedException(string processTemplateSlug, string stepName)
            : base(string.Format(FormatMessage, processTemplateSlug, stepName))
        {
        }
    }
}
