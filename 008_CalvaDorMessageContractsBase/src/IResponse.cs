namespace CalvaDor.MessageContracts.Base
{
    /// <summary>
    /// The answer to a command or a request.
    /// </summary>
    public interface IResponse
    {
    }
}
