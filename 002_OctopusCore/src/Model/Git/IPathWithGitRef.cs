/*
 * Lets code read the GitRef from any implementing type.
 */
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.Git
{
    public interface IPathWithGitRef
    {
        GitRef GitRef { get; }
    }
}
