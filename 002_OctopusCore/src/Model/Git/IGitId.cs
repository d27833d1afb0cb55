/*
 * Extends IPersistenceTypedId with the GitRef that the identifier carries.
 */
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.Git
{
    public interface IGitId : IPersistenceTypedId
    {
        GitRef GitRef { get; }
    }
}
