namespace CalvaDor.MessageContracts.Base
{
    /// <summary>
    /// A message that changes state, answered by exactly one handler with a <typeparamref name="TResponse"/>.
    /// The command names itself as the first argument so a handler can be found from the message's type alone.
    /// </summary>
    public interface ICommand<TCommand, TResponse>
    {
    }
}
