using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Octopus.Core.Features.TokenExchange.MessageContracts;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.TokenExchange
{
    /// <summary>
    /// Anonymous because the caller holds only an identity token to exchange; the exchange itself
    /// is the credential check.
    /// </summary>
    [AllowAnonymous]
    public class ExchangeOidcTokenForAccessTokenController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public ExchangeOidcTokenForAccessTokenController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// JSON and form bodies share one route; the Consumes attributes pick the action by the
        /// request's content type.
        /// </summary>
        [HttpPost("/token/v1")]
        [Consumes("application/json")]
        public async Task<ActionResult> ExchangeOidcTokenForAccessTokenFromJsonBody(ExchangeOidcTokenForAccessTokenCommandV1 command, CancellationToken cancellationToken)
        {
            return await ExchangeOidcTokenForAccessToken(command, cancellationToken);
        }

        /// <summary>
        /// Hidden from the API description so the route is documented once, through the JSON
        /// action.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [EnableFormValueModelBinding]
        [HttpPost("/token/v1")]
        [Consumes("application/x-www-form-urlencoded")]
        public async Task<ActionResult> ExchangeOidcTokenForAccessTokenFromForm([FromForm]ExchangeOidcTokenForAccessTokenCommandV1 command, CancellationToken cancellationToken)
        {
            return await ExchangeOidcTokenForAccessToken(command, cancellationToken);
        }

        /// <summary>
        /// Every failure becomes a 400 with an error and error_description body instead of an
        /// unhandled error response.
        /// </summary>
        private async Task<ActionResult> ExchangeOidcTokenForAccessToken(ExchangeOidcTokenForAccessTokenCommandV1 command, CancellationToken cancellationToken)
        {
            try
            {
                var response = await mediator.Do(command, cancellationToken);
                return Ok(response);
            }
            catch (DomainValidationException e)
            {
                return BadRequest(new ExchangeOidcTokenForAccessTokenErrorResponseV1(ExchangeOidcTokenForAccessTokenErrorResponseV1.InvalidRequest, e.Result.ToString()));
            }
            catch (Exception e)
            {
                return BadRequest(new ExchangeOidcTokenForAccessTokenErrorResponseV1(ExchangeOidcTokenForAccessTokenErrorResponseV1.InvalidRequest, e.Message));
            }
        }

        public class ExchangeOidcTokenForAccessTokenErrorResponseV1
        {
            public ExchangeOidcTokenForAccessTokenErrorResponseV1(string error, string errorDescription)
            {
                Error = error;
                ErrorDescription = errorDescription;
            }
            /// <summary>
            /// A single ASCII error code from the following:
            ///
            /// invalid_request: The request is missing a required parameter, includes an unsupported parameter value (other than grant type), repeats a parameter, includes multiple credentials, utilizes more than one mechanism for authenticating the client, or is otherwise malformed.
            /// invalid_target: The requested resource is invalid, missing, unknown, or malformed.
            /// </summary>
            [JsonProperty("error")]
            public string Error { get; set; }
            /// <summary>
            /// Human-readable ASCII text providing additional information, used to assist the client developer in understanding the error that occurred.
            /// </summary>
            [JsonProperty("error_description")]
            public string ErrorDescription { get; set; }

            /// <summary>
            /// Mutable static field; assigning it elsewhere would change the error code of every
            /// later reply.
            /// </summary>
            public static string InvalidRequest = "invalid_request";
        }
    }
}
