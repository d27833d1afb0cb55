/*
 * Handles a side-effect message asking for OIDC tokens. Request DTOs are mapped to domain requests
 * and passed to the token requester, and the results are mapped back to DTOs. The outcome is
 * published as an event that echoes the message's process, machine, step and action execution ids.
 * Every failure is turned into a published failure event, so the handler itself does not throw for
 * errors inside the try block.
 */
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.AccountContribution;
using CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Data.Model;

namespace CalvaDor.ExecutionsV2.Integrations.AccountContribution
{
    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class RequestOidcTokensSideEffectHandler : IHandleSideEffect<RequestOidcTokensSideEffect>
    {
        readonly IOidcTokenRequester oidcTokenRequester;

        public RequestOidcTokensSideEffectHandler(IOidcTokenRequester oidcTokenRequester)
        {
            this.oidcTokenRequester = oidcTokenRequester;
        }

        public async Task Handle(RequestOidcTokensSideEffect message, IMessageHandlerContext context)
        {
            // Starts a tracing activity linked to the incoming message headers; it is disposed
            // when Handle returns.
            using var activity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
                context.MessageHeaders, 
                $"Handle {nameof(RequestOidcTokensSideEffect)}");
            
            try
            {
                // Materialised with ToList so every mapping runs before the requester is called.
                var requests = message.OidcTokenRequests.Select(MapFromOidcTokenRequestDtoToOidcTokenRequest.Map).ToList();
                var results = (await oidcTokenRequester.GetOidcTokenRequestResults(requests, context.CancellationToken)).Select(MapFromOidcTokenRequestResultToOidcTokenRequestResultDto.Map).ToList();

                var responseMessage = new OidcTokensGeneratedServiceBusEvent(message.ProcessExecutionId, message.MachineExecutionId, message.StepExecutionId, message.ActionExecutionId, results.ToArray());

                // If this publish throws, the catch below publishes a failure event instead.
                await context.Publish(responseMessage);
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation or a mapping error, ends up here. Only its
                // message is forwarded, wrapped as a sensitive string, and it is not rethrown, so
                // the incoming message counts as handled.
                var failedMessage = new OidcTokenGenerationFailedServiceBusEvent(message.ProcessExecutionId, message.MachineExecutionId, message.StepExecutionId, message.ActionExecutionId, ex.Message.ToSensitiveString());
                
                await context.Publish(failedMessage);
            }
        }
    }
}
