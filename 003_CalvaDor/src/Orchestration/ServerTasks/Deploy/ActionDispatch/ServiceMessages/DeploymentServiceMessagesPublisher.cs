/*
 * Converts a script output action into commands and hands each one to a service-message command
 * executor. Converters are chosen by the action's name. Every applicable converter turns the
 * action into a command using the task execution context, and each resulting pair is dispatched.
 * Publish reports false when cancellation was requested or no converter applies, and true once
 * every pair has been handed over.
 */
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;
using System.Threading;
using Octopus.Core.ExecutionsV2.ServiceMessages;
using Octopus.Core.Orchestration;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessages
{
    public class DeploymentServiceMessagesPublisher : IDeploymentServiceMessagesPublisher
    {
        /// <summary>
        /// Factory delegate that binds a publisher to one execution context and one cancellation
        /// token.
        /// </summary>
        public delegate IDeploymentServiceMessagesPublisher Factory(ITaskExecutionContext executionContext, CancellationToken cancellationToken);

        readonly ServiceMessageConverterProvider converters;
        readonly ITaskExecutionContext executionContext;
        readonly IServiceMessageCommandExecutor executor;
        readonly ILogger logger;
        /// <summary>
        /// Checked once at the start of each Publish call; commands already dispatched are not
        /// recalled.
        /// </summary>
        readonly CancellationToken cancellationToken;

        public DeploymentServiceMessagesPublisher(ServiceMessageConverterProvider converters,
                                                  ITaskExecutionContext executionContext,
                                                  IServiceMessageCommandExecutor executor,
                                                  ILogger logger, CancellationToken cancellationToken)
        {
            this.converters = converters;
            this.executionContext = executionContext;
            this.executor = executor;
            this.logger = logger;
            this.cancellationToken = cancellationToken;
        }

        public bool Publish(ScriptOutputAction scriptOutputAction)
        {
            // A cancelled token short-circuits before any converter lookup and returns false.
            if (cancellationToken.IsCancellationRequested)
            {
                logger.Verbose("Cancellation requested, not processing service message: {Message}", scriptOutputAction.Name);
                return false;
            }

            logger.Debug("Publishing script output action {ScriptOutputActionName}", scriptOutputAction.Name);
            var applicableConverters = converters.GetConverters(scriptOutputAction.Name);
            if (applicableConverters.Count == 0)
            {
                return false;
            }

            // ToList materialises the pairs, so all conversions finish before anything is
            // dispatched. An exception from any converter therefore escapes before a single
            // command is sent.
            var commandConverterPairs = BuildConverterCommandPairs(scriptOutputAction, applicableConverters);

            foreach (var pair in commandConverterPairs)
            {
                // The executor call is not awaited, so true means the commands were handed over,
                // not that they completed.
                executor.FireAndForget(pair);
            }

            return true;
        }

        private List<ConverterCommandPair> BuildConverterCommandPairs(ScriptOutputAction scriptOutputAction, List<ConverterDetails> applicableConverters)
        {
            return applicableConverters.Select(c =>
                                               {
                                                   // Each converter receives the same action together
                                                   // with this publisher's execution context.
                                                   var command = c.Converter.Convert(scriptOutputAction, executionContext);
                                                   return new ConverterCommandPair(scriptOutputAction.Name, c, command);
                                               })
                                       .ToList();
        }
    }
}
