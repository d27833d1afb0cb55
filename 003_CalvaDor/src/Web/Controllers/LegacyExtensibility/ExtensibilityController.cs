/*
 * A generic controller that hosts one registered API action per closed type. The constructor picks
 * the first registration whose ActionType is TApiAction. On each request it wraps the HTTP context
 * in an AspNetOctoRequest and asks ActionInvoker for an invoker type based on the action and the
 * registration's invocation. It resolves and runs that invoker, then turns the result into an
 * IActionResult through AspNetOctoResponseProvider. The real route and method are set by
 * ExtensibilityApplicationModelProvider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Serialization.Json;
using CalvaDor.Extensibility;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Orchestration.Logging;
using CalvaDor.Web.Middleware.ActionFilters;

namespace CalvaDor.Web.Controllers.LegacyExtensibility
{
    [ApiController]
    public class ExtensibilityController<TApiAction> : ControllerBase where TApiAction : IAsyncApiAction
    {
        readonly RegistersEndpoints.EndpointRegistration registration;
        readonly IHttpContextAccessor httpContextAccessor;
        readonly IModelAccessor modelAccessor;
        readonly ApiContractSerializer serializer;
        readonly ILifetimeScope lifetimeScope;
        readonly IOriginalClientIpAddressRetriever originalClientIpAddressRetriever;

        public ExtensibilityController(IEnumerable<RegistersEndpoints> endpointRegistrars,
                                  IHttpContextAccessor httpContextAccessor,
                                  IModelAccessor modelAccessor,
                                  ApiContractSerializer serializer,
                                  ILifetimeScope lifetimeScope,
                                  IOriginalClientIpAddressRetriever originalClientIpAddressRetriever)
        {
            // First throws if nothing matches; controllers are created only from registrations, so
            // one normally exists.
            registration = endpointRegistrars.SelectMany(x => x.Registrations.Where(reg => reg.ActionType == typeof(TApiAction)))
                                             .First();
            this.httpContextAccessor = httpContextAccessor;
            this.modelAccessor = modelAccessor;
            this.serializer = serializer;
            this.lifetimeScope = lifetimeScope;
            this.originalClientIpAddressRetriever = originalClientIpAddressRetriever;
        }

        /// <summary>
        /// MVC authorization policies are skipped for this action, so any access check has to
        /// happen in the resolved invoker.
        /// </summary>
        [AllowAnonymous]
        //This route gets updated based on the endpoint registration, so in this case this isn't used
        [HttpGet("iamreplacedwitharealroute")]

        public async Task<IActionResult> Invocation(CancellationToken cancellationToken)
        {
            var request = new AspNetOctoRequest(httpContextAccessor, modelAccessor, serializer, originalClientIpAddressRetriever);

            // The invoker is resolved per request from the lifetime scope, so it receives that
            // scope's dependencies.
            var invokerType = ActionInvoker.GetInvokerType(typeof(TApiAction), registration.Invocation);
            var action = (IAsyncActionInvoker)lifetimeScope.Resolve(invokerType);

            // The request's cancellation token reaches the invoker, unlike the tokens inside
            // AccountDetailsEndpointWrapper.
            var getResponse = (await action.Execute(request, cancellationToken)).Response;
            var response = new AspNetOctoResponseProvider(httpContextAccessor, getResponse);

            return response.GetResponse();
        }
    }
}
