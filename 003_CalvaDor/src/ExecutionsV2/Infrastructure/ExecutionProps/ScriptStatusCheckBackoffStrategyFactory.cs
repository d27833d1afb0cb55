/*
 * Picks how script status is polled: when the stepwise backoff toggle is enabled, a logger-backed
 * stepwise strategy is used, and otherwise a delayed delivery strategy.
 */
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Machines;
using Serilog;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public class ScriptStatusCheckBackoffStrategyFactory : IScriptStatusCheckBackoffStrategyFactory
{
    readonly StepwiseBackoffFeatureToggle stepwiseBackoffFeatureToggle;

    public ScriptStatusCheckBackoffStrategyFactory(StepwiseBackoffFeatureToggle stepwiseBackoffFeatureToggle)
    {
        this.stepwiseBackoffFeatureToggle = stepwiseBackoffFeatureToggle;
    }

    public async Task<IScriptStatusCheckBackoffStrategy> Create(ILogger logger, CancellationToken cancellationToken)
    {
        // The toggle is checked again on every Create call, so a change takes effect for the next
        // strategy built.
        if (await stepwiseBackoffFeatureToggle.IsEnabled(cancellationToken))
        {
            return StepwiseScriptStatusBackOffStrategy.Create(logger);
        }

        // Fallback when the toggle is off. Unlike the stepwise strategy, this one gets no logger.
        return new DelayedScriptStatusDeliveryStrategy();
    }
}
