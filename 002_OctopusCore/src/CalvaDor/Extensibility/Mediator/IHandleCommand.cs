namespace CalvaDor.Extensibility.Mediator;

/// <summary>
/// The one handler of a command; the mediator resolves it by the command's own type.
/// </summary>
public interface IHandleCommand<in TCommand, TResponse> where TCommand : ICommand<TCommand, TResponse>
{
    Task<TResponse> Handle(TCommand command, CancellationToken cancellationToken);
}
