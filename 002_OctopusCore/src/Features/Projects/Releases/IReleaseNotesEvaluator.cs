/*
 * Declares a synchronous build of release notes text from a release and its variables.
 */
using Octopus.Core.Model.Projects;
using Octopus.Variables;

namespace Octopus.Core.Features.Projects.Releases;

public interface IReleaseNotesEvaluator
{
    string BuildReleaseNotes(Release release, VariableCollection variables);
}
