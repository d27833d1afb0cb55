using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Tentacle.Client.Scripts;

namespace CalvaDor.Orchestration.Targets.Tentacles;

public class ScriptObserverBackoffStrategyFactory : IScriptObserverBackoffStrategyFactory
{
    /// <summary>
    /// Strategies are static and shared across all calls, so they must hold no per-endpoint state.
    /// </summary>
    static readonly IScriptObserverBackoffStrategy DefaultStrategy = new DefaultScriptObserverBackoffStrategy();
    static readonly IScriptObserverBackoffStrategy PollingTentacleStrategy = new PollingTentacleScriptObserverBackoffStrategy();

    public IScriptObserverBackoffStrategy Create(IExecutionsTentacleEndpoint tentacleEndpoint)
    {
        // If it is a polling endpoint use a more zealous script observer backoff strategy
        // as the connection from poll to listen is relatively cheap and we want to observe script execution
        // much closer to real time progression.
        if (tentacleEndpoint is ExecutionsPollingTentacleEndpoint)
            return PollingTentacleStrategy;

        // Any endpoint that is not a polling endpoint, including listening endpoints, falls back
        // to the default strategy.
        return DefaultStrategy;
    }
}
