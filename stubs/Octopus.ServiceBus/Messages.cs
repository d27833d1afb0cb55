// Stand-in for the Octopus.ServiceBus.Abstractions library (outside code that no registry here serves): written from this program's calls.
using NServiceBus;

namespace Octopus.ServiceBus.Abstractions;

/// <summary>
/// A command that asks an integration to do work outside the aggregate that raised it (a side
/// effect); its outcome comes back as an event.
/// </summary>
public interface ISideEffect : ICommand
{
}

/// <summary>
/// A command to be delivered only after a delay. It is a wrapper: the inner command is what gets
/// sent, the wrapper itself never reaches the transport.
/// </summary>
public interface IDelayedCommand : ICommand
{
    ICommand Command { get; }
    TimeSpan Delay { get; }
}

public class DelayedCommand : IDelayedCommand
{
    public DelayedCommand(ICommand command, TimeSpan delay)
    {
        Command = command ?? throw new ArgumentNullException(nameof(command));
        Delay = delay;
    }

    public ICommand Command { get; }
    public TimeSpan Delay { get; }

    public override string ToString() => $"{Command.GetType().Name} after {Delay}";
}

public class DelayedSideEffect : DelayedCommand
{
    public DelayedSideEffect(ISideEffect sideEffect, TimeSpan delay) : base(sideEffect, delay)
    {
    }
}
