namespace CalvaDor.MessageContracts.Base
{
    /// <summary>
    /// A message that only reads, answered by exactly one handler with a <typeparamref name="TResponse"/>.
    /// </summary>
    public interface IRequest<TRequest, TResponse>
    {
    }
}
