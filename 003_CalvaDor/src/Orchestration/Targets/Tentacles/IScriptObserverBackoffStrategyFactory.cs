/*
 * Creates the script observer backoff strategy for a given Tentacle endpoint.
 */
using Octopus.Tentacle.Client.Scripts;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;

namespace CalvaDor.Orchestration.Targets.Tentacles;

public interface IScriptObserverBackoffStrategyFactory
{
    IScriptObserverBackoffStrategy Create(IExecutionsTentacleEndpoint tentacleEndpoint);
}
