/*
 * An empty message that carries no data; raising it alone signals corruption.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Projects.Rules.WhenAGitRepositoryIsCorrupted.MessageContracts
{
    [MessageContract]
    public class GitCacheIsCorruptedEvent : IEvent
    {
    }
}
