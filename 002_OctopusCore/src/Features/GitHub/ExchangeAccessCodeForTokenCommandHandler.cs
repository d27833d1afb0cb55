/*
 * Wraps the access-code exchange so that the caller always gets a status response instead of an
 * exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub
{
    public class ExchangeAccessCodeForTokenCommandHandler : IHandleCommand<ExchangeAccessCodeForTokenCommand, ExchangeAccessCodeForTokenResponse>
    {
        private readonly IExchangeAccessCodeForTokenService exchangeAccessCodeForTokenService;

        public ExchangeAccessCodeForTokenCommandHandler(IExchangeAccessCodeForTokenService exchangeAccessCodeForTokenService)
        {
            this.exchangeAccessCodeForTokenService = exchangeAccessCodeForTokenService;
        }

        public async Task<ExchangeAccessCodeForTokenResponse> Handle(ExchangeAccessCodeForTokenCommand command, CancellationToken cancellationToken)
        {
            try
            {
                // Any exception from the exchange, including a cancellation, is turned into an
                // "Error" response below.
                await exchangeAccessCodeForTokenService.ExchangeCode(command.Code, cancellationToken);
            }
            catch (Exception ex)
            {
                // Only a GitHubAppException passes its own user message through. Any other
                // exception, or a null UserMessage, gets the generic text, so internal exception
                // messages never reach the response.
                var message = (ex as GitHubAppException)?.UserMessage ?? "An error occurred while validating the access code";
                return new ExchangeAccessCodeForTokenResponse("Error", message);
            }

            // A successful exchange returns "Success" with an empty message.
            return new ExchangeAccessCodeForTokenResponse("Success", string.Empty);
        }
    }
}
