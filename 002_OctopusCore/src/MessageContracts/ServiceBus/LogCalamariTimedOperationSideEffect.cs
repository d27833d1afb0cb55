using Octopus.ServiceBus.Abstractions;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// A timed operation that Calamari reported during an execution, to be written to the Calamari
/// data log on the core endpoint. The values stay the strings Calamari wrote.
/// </summary>
public class LogCalamariTimedOperationSideEffect : ISideEffect
{
    public string OperationId { get; set; } = "";
    public string OperationName { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string DurationMilliseconds { get; set; } = "";
}
