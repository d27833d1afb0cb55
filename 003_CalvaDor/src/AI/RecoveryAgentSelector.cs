/*
 * Routes each diagnosis request to one of two recovery agents. When the feature toggle is enabled
 * the call goes to the RecoveryAgentAF instance, and otherwise to the RecoveryAgent instance. Both
 * receive the same arguments, and the stream they return is handed back unchanged, after a debug
 * log names the chosen path.
 */
using System.Collections.Generic;
using System.Threading;
using Octopus.AI.Features.RecoveryAgent;
using CalvaDor.Infrastructure;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;
using Serilog;

namespace CalvaDor.AI
{
    public class RecoveryAgentSelector
    {
        private readonly RecoveryAgent skAgent;
        private readonly RecoveryAgentAF afAgent;
        private readonly AgentFrameworkFeatureToggle featureToggle;
        private readonly ILogger logger;

        public RecoveryAgentSelector(
            RecoveryAgent skAgent,
            RecoveryAgentAF afAgent,
            AgentFrameworkFeatureToggle featureToggle,
            ILogger logger)
        {
            this.skAgent = skAgent;
            this.afAgent = afAgent;
            this.featureToggle = featureToggle;
            this.logger = logger;
        }

        public IAsyncEnumerable<RecoveryAgentStreamEvent> DiagnoseDeploymentFailure(
            SpaceId spaceId,
            ServerTaskId serverTaskId,
            UserId userId,
            bool retry,
            CancellationToken cancellationToken)
        {
            // IsEnabled is read on every call rather than once in the constructor, so each
            // diagnosis sees the toggle's current value.
            if (featureToggle.IsEnabled)
            {
                logger.Debug("RecoveryAgent routing to {Path}", "Agent Framework (Responses API)");
                return afAgent.DiagnoseDeploymentFailure(spaceId, serverTaskId, userId, retry, cancellationToken);
            }
            else
            {
                logger.Debug("RecoveryAgent routing to {Path}", "Semantic Kernel (Chat Completions API)");
                return skAgent.DiagnoseDeploymentFailure(spaceId, serverTaskId, userId, retry, cancellationToken);
            }
        }
    }
}
