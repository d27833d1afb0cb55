using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api.Actions;

namespace CalvaDor.Extensibility
{
    /// <summary>
    /// Invoker for an extension's endpoint that needs no user but answers only while the extension
    /// is enabled in its configuration store. Subclasses add their own prechecks after these.
    /// </summary>
    public class AnonymousWhenEnabledAsyncActionInvoker<TAction, TConfigurationStore> : IAsyncActionInvoker, IEndpointActionWrapper<TAction>
        where TAction : IAsyncApiAction
        where TConfigurationStore : IExtensionConfigurationStore
    {
        readonly TAction action;
        readonly TConfigurationStore configurationStore;

        public AnonymousWhenEnabledAsyncActionInvoker(TAction action, TConfigurationStore configurationStore)
        {
            this.action = action;
            this.configurationStore = configurationStore;
        }

        public Type ActionType => typeof(TAction);

        public async Task<IOctoResponseProvider?> Execute(IOctoRequest request, CancellationToken token)
        {
            // A precheck's response is sent in place of the action's result.
            var response = await ExecutionPrechecks(request, token);
            if (response != null) return response;

            return await action.ExecuteAsync(request);
        }

        /// <summary>
        /// Returns null to let the action run. Any other value is a response that is sent in place
        /// of the action's result.
        /// </summary>
        public virtual async Task<IOctoResponseProvider?> ExecutionPrechecks(IOctoRequest request,
            CancellationToken cancellationToken)
        {
            if (!await configurationStore.GetIsEnabledAsync(cancellationToken))
            {
                return new BadRequestRegistration("This extension is not enabled.").Response();
            }

            return null;
        }
    }
}
