/*
 * Exposes the wrapped facade so code can reach through a decorator to the inner
 * IRemoteEndpointFacade.
 */
namespace CalvaDor.Orchestration.Targets.Common;

public interface IRemoteEndpointFacadeDecorator
{
    IRemoteEndpointFacade Inner { get; }
}
