/*
 * Route for a command typed with its own response, exposing just the HTTP verb it uses.
 */
namespace CalvaDor.MessageContracts.Base.HttpRoutes
{
    public interface IHttpCommandRouteFor<TCommand, TResponse> where TCommand : ICommand<TCommand, TResponse> where TResponse : IResponse
    {
        HttpMethod HttpMethod { get; }
    }
}
