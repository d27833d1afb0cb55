/*
 * Where a Git repository comes from. Unknown is zero, the default value.
 */
namespace Octopus.Core.Features.Kubernetes;

public enum GitRepositorySource
{
    Unknown = 0,
    Project = 1,
    External = 2
}
