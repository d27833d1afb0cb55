namespace CalvaDor.Extensibility.Mediator;

/// <summary>
/// The one handler of a request; the mediator resolves it by the request's own type.
/// </summary>
public interface IHandleRequest<in TRequest, TResponse> where TRequest : IRequest<TRequest, TResponse>
{
    Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}
