/*
 * Builds a TentacleClient from a service endpoint, the Halibut runtime, a script observer backoff
 * strategy, a client observer and client options.
 */
using Halibut;
using Octopus.Tentacle.Client;
using Octopus.Tentacle.Client.Scripts;
using Octopus.Tentacle.Contracts.Observability;

namespace CalvaDor.Orchestration.Targets.Tentacles;

public interface ITentacleClientFactory
{
    TentacleClient Create(
        ServiceEndPoint serviceEndPoint,
        IHalibutRuntime halibut,
        IScriptObserverBackoffStrategy scriptObserverBackOffStrategy,
        ITentacleClientObserver tentacleClientObserver,
        TentacleClientOptions clientOptions);
}
