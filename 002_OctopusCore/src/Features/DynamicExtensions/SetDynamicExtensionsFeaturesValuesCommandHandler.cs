/*
 * Handles the set-feature-values command by passing the values to the configuration store, logging
 * them as JSON and returning the same dictionary in a values resource.
 */
using Newtonsoft.Json;
using Octopus.Core.DynamicExtensions;
using Octopus.Core.Features.DynamicExtensions.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.DynamicExtensions
{
    public class SetDynamicExtensionsFeaturesValuesCommandHandler :
        IHandleCommand<SetDynamicExtensionsFeaturesValuesCommand, SetDynamicExtensionsFeaturesValuesResponse>
    {
        readonly IDynamicExtensionsFeaturesConfigurationStore store;
        readonly ILogger logger;

        public SetDynamicExtensionsFeaturesValuesCommandHandler(IDynamicExtensionsFeaturesConfigurationStore store, ILogger logger)
        {
            this.store = store;
            this.logger = logger;
        }

        public async Task<SetDynamicExtensionsFeaturesValuesResponse> Handle(SetDynamicExtensionsFeaturesValuesCommand command, CancellationToken cancellationToken)
        {
            // The work is synchronous; awaiting a completed task never yields.
            await Task.CompletedTask;
            // The store is updated before anything is logged, so an exception here ends the call
            // with no log line and no response.
            store.SetOptions(command.Values);
            // Serializing first puts the whole dictionary into the log message as one JSON string.
            var serializedValues = JsonConvert.SerializeObject(command.Values);
            logger.Information("Dynamic extensions features configuration set to: {SerializedValues}", serializedValues);
            // The response reuses the command's dictionary instance instead of a copy.
            return new SetDynamicExtensionsFeaturesValuesResponse(new DynamicExtensionsFeaturesValuesResource {Values = command.Values});
        }
    }
}
