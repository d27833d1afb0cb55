/*
 * Runs a wrapped API action only when the request carries a user. If it has none, the invoker
 * returns a shared unauthorised response without calling the action. Execute is virtual, so a
 * subclass can replace this check.
 */
using System;
using System.Reflection.Emit;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Core;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Orchestration;
using Octopus.Core.Security;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api.Actions;
using CalvaDor.Extensibility.HostServices.Web;
using CalvaDor.Extensibility.ITSM.Core;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Grpc;
using OctoVisibilityAttribute = CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api.OctoVisibilityAttribute;

namespace CalvaDor.Extensibility
{
    public class SecuredAsyncActionInvoker<TAction> : IAsyncActionInvoker, IEndpointActionWrapper<TAction>
        where TAction : IAsyncApiAction
    {
        readonly TAction Action;
        /// <summary>
        /// Static, so each closed type such as SecuredAsyncActionInvoker&lt;X&gt; creates one
        /// registration, which every instance wrapping X shares.
        /// </summary>
        static readonly UnauthorisedRegistration Unauthorised = new UnauthorisedRegistration();

        public SecuredAsyncActionInvoker(TAction action)
        {
            Action = action;
        }

        /// <summary>
        /// Exposes the wrapped action's type without needing an instance of it.
        /// </summary>
        public Type ActionType => typeof(TAction);

        public virtual async Task<IOctoResponseProvider> Execute(IOctoRequest request, CancellationToken token)
        {
            // Only a missing user is refused here; a user whose identity is not authenticated
            // still reaches the action.
            if (request.User == null)
            {
                return await Task.FromResult(Unauthorised.Response());
            }

            // As in the anonymous invoker, the token is not handed to the action.
            return await Action.ExecuteAsync(request);
        }
    }
}
