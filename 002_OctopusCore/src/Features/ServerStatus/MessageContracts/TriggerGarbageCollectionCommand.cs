/*
 * Declares a system-scoped command without inputs that triggers garbage collection, together with
 * its response, which carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract]
public class TriggerGarbageCollectionCommand : ICommand<TriggerGarbageCollectionCommand, TriggerGarbageCollectionResponse>, ISystemScoped
{
}

[MessageContract]
public class TriggerGarbageCollectionResponse
{
    public TriggerGarbageCollectionResponse()
    {
    }
}
