/*
 * Pairs a directory name with its expiration instant; prints as the name.
 */
using NodaTime;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus;

public readonly record struct DataBusDirectory(Instant ExpirationTime, string Name)
{
    public override string ToString() => Name;
}
