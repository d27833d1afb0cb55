/*
 * Turns a batch of OIDC token requests from a side-effect message into tokens and answers with one
 * event. Incoming DTOs are mapped to domain requests and handed as one list to the injected
 * requester. The results are mapped back to DTOs for an OidcTokensGeneratedServiceBusEvent, and
 * any exception along that path produces an OidcTokenGenerationFailedServiceBusEvent instead.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.AccountContribution;
using CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;

namespace CalvaDor.ExecutionsV2.Integrations.AccountContribution;

[Endpoint("ExecutionsEndpoint")]
public class RequestOidcTokens : IHandleSideEffect<RequestOidcTokensSideEffect>
{
    readonly IOidcTokenRequester oidcTokenRequester;

    public RequestOidcTokens(IOidcTokenRequester oidcTokenRequester)
    {
        this.oidcTokenRequester = oidcTokenRequester;
    }

    public async Task Handle(RequestOidcTokensSideEffect message, IMessageHandlerContext context)
    {
        // The tracing activity is linked to the one carried in the message headers and is disposed
        // when Handle returns.
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle RequestOidcTokensSideEffect");
        
        // Any exception, including one from mapping or from publishing the success event, lands in
        // the catch, so the outcome is reported as a failure event rather than by the handler
        // throwing.
        try
        {
            var oidcTokenRequests = message.OidcTokenRequests.Select(MapFromOidcTokenRequestDtoToOidcTokenRequest.Map).ToList();
            var oidcTokenRequestResults = await oidcTokenRequester.GetOidcTokenRequestResults(oidcTokenRequests, context.CancellationToken);
            var dto = oidcTokenRequestResults.Select(MapFromOidcTokenRequestResultToOidcTokenRequestResultDto.Map).ToList();
            
            var ackEvent = new OidcTokensGeneratedServiceBusEvent(
                message.ProcessExecutionId,
                message.MachineExecutionId,
                message.StepExecutionId,
                message.ActionExecutionId,
                dto.ToArray());

            await context.Publish(ackEvent);
        }
        catch(Exception e)
        {
            // The failure event repeats the four execution ids from the request, and the exception
            // message is wrapped with ToSensitiveString before it is sent.
            var ackEvent = new OidcTokenGenerationFailedServiceBusEvent(
                message.ProcessExecutionId,
                message.MachineExecutionId,
                message.StepExecutionId,
                message.ActionExecutionId,
                e.Message.ToSensitiveString());

            await context.Publish(ackEvent);
        }
    }
}
