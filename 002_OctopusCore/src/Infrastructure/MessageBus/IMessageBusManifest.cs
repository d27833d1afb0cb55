/*
 * A manifest is a read-only collection of message bus entries.
 */
using System.Collections.Generic;

namespace Octopus.Core.Infrastructure.MessageBus
{
    public interface IMessageBusManifest
    {
        IReadOnlyCollection<IMessageBusManifestEntry> Entries { get; }
    }
}
