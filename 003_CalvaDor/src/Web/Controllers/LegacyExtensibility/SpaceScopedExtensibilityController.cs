/*
 * Runs a legacy extensibility API action, chosen by the generic TApiAction, through ASP.NET Core.
 * The constructor finds the endpoint registration for TApiAction among all registrars. Each
 * Invocation then wraps the current HTTP context in a request object and resolves from the Autofac
 * lifetime scope the invoker type matching the action and its registered invocation. It executes
 * that invoker and turns the response in the result into an IActionResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Serialization.Json;
using CalvaDor.Extensibility;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using static CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api.RegistersEndpoints;
using CalvaDor.Orchestration.Logging;
using CalvaDor.Web.Middleware.ActionFilters;

namespace CalvaDor.Web.Controllers.LegacyExtensibility
{
    public class SpaceScopedExtensibilityController<TApiAction> : SpaceScopedWithDefaultSpaceApiController
        where TApiAction : IAsyncApiAction
    {
        readonly IHttpContextAccessor httpContextAccessor;
        readonly IModelAccessor modelAccessor;
        readonly ApiContractSerializer serializer;
        readonly ILifetimeScope lifetimeScope;
        readonly IOriginalClientIpAddressRetriever originalClientIpAddressRetriever;
        readonly EndpointRegistration registration;

        public SpaceScopedExtensibilityController(IEnumerable<RegistersEndpoints> endpointRegistrars, IHttpContextAccessor httpContextAccessor, IModelAccessor modelAccessor, ApiContractSerializer serializer, ILifetimeScope lifetimeScope, IOriginalClientIpAddressRetriever originalClientIpAddressRetriever)
        {
            // First throws InvalidOperationException when no registrar lists TApiAction, so
            // construction fails for an unregistered action. When several registrations match, the
            // first in enumeration order wins.
            registration = endpointRegistrars.SelectMany(x => x.Registrations).Where(reg => reg.ActionType == typeof(TApiAction)).First();
            this.httpContextAccessor = httpContextAccessor;
            this.modelAccessor = modelAccessor;
            this.serializer = serializer;
            this.lifetimeScope = lifetimeScope;
            this.originalClientIpAddressRetriever = originalClientIpAddressRetriever;
        }

        [HttpGet("iamreplacedwitharealroute")]
        public async Task<IActionResult> Invocation(CancellationToken cancellationToken)
        {
            var octoRequest = new AspNetOctoRequest(httpContextAccessor, modelAccessor, serializer, originalClientIpAddressRetriever);
            // The invoker type is derived from both the action type and the Invocation value of
            // the registration found in the constructor.
            var actionInvokerType = ActionInvoker.GetInvokerType(typeof(TApiAction), registration.Invocation);
            // Resolving by runtime type means the invoker must be registered in the Autofac scope,
            // and the cast fails if it does not implement IAsyncActionInvoker.
            var invoker = (IAsyncActionInvoker)lifetimeScope.Resolve(actionInvokerType);
            var result = await invoker.Execute(octoRequest, cancellationToken);
            // Only result.Response is used; the provider turns it into the ASP.NET Core result
            // returned to the client.
            var responseProvider = new AspNetOctoResponseProvider(httpContextAccessor, result.Response);
            IActionResult response = responseProvider.GetResponse();

            return response;
        }
    }
}
