/*
 * Creates a TentacleClient by passing the endpoint, Halibut runtime, backoff strategy, observer
 * and options straight to its constructor. ConfiguredTentacleClientFactory prepares those
 * arguments and calls it through ITentacleClientFactory.
 */
using Halibut;
using Octopus.Tentacle.Client;
using Octopus.Tentacle.Client.Scripts;
using Octopus.Tentacle.Contracts.Observability;

namespace CalvaDor.Orchestration.Targets.Tentacles;

public class TentacleClientFactory : ITentacleClientFactory
{
    public TentacleClient Create(ServiceEndPoint serviceEndPoint, IHalibutRuntime halibut, IScriptObserverBackoffStrategy scriptObserverBackOffStrategy, 
        ITentacleClientObserver tentacleClientObserver, TentacleClientOptions clientOptions)
    {
        return new TentacleClient(serviceEndPoint, halibut, scriptObserverBackOffStrategy, tentacleClientObserver, clientOptions);
    }
}
