/*
 * Route for a request typed with its own response, exposing just the HTTP verb it uses.
 */
namespace CalvaDor.MessageContracts.Base.HttpRoutes
{
    public interface IHttpRequestRouteFor<TRequest, TResponse> where TRequest : IRequest<TRequest, TResponse> where TResponse : IResponse
    {
        HttpMethod HttpMethod { get; }
    }
}
