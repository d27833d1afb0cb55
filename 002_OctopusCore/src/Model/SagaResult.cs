/*
 * Result of a saga step: a completion flag and the commands to send.
 */
using NServiceBus;

namespace Octopus.Core.Model;

public record SagaResult(bool IsComplete, ICommand[] SideEffects)
{
    public static readonly SagaResult NoChange = new(false, System.Array.Empty<ICommand>());
}
