using CalvaDor.MessageContracts.Features.Machines;
using NodaTime;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A deployment target failed with a transient error and is to be taken offline as of the time
/// given; the project allows skipping unavailable machines.
/// </summary>
public record TransientErrorDetectedServiceBusEvent(MachineId MachineId, Instant Timestamp) : IEvent;
