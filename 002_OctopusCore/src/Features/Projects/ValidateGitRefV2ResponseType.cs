/*
 * Five outcomes of validating a git ref; Success comes first, so it is the default value.
 */
namespace Octopus.Core.Features.Projects;

public enum ValidateGitRefV2ResponseType
{
    Success,
    ProjectNotVersionControlled,
    ConnectionFailed,
    GitRefNotFound,
    OclNotFound
}
