/*
 * Bit flags for event destinations; MessageBus | NsbCoreEndpoint has the value 3.
 */
using System;

namespace Octopus.Core.Infrastructure.DomainEvents
{
    [Flags]
    public enum ApiEventDestination
    {
        None = 0,
        MessageBus = 1,
        NsbCoreEndpoint = 1 << 1
    }
}
