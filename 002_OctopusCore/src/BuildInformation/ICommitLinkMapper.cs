/*
 * Maps a commit number inside build information to a link for one version control system type, and
 * can report that it is disabled.
 */
using CalvaDor.MessageContracts.Features.BuildInformation;

namespace Octopus.Core.BuildInformation;

public interface ICommitLinkMapper
{
    string VcsType { get; }
    bool IsEnabled { get; }

    string Map(OctopusBuildInformation buildInformation, string commitNumber);
}
