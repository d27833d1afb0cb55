/*
 * Runs a wrapped API action with no checks of any kind: Execute hands the request straight to the
 * action and returns the response provider it produces.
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
    public class AnonymousAsyncActionInvoker<TAction> : IAsyncActionInvoker, IEndpointActionWrapper<TAction>
        where TAction : IAsyncApiAction
    {
        readonly TAction action;

        public AnonymousAsyncActionInvoker(TAction action)
        {
            this.action = action;
        }

        public async Task<IOctoResponseProvider> Execute(IOctoRequest request, CancellationToken token)
        {
            // The cancellation token is not passed on, so cancelling it has no effect on the
            // action once this call is made.
            return await action.ExecuteAsync(request);
        }
    }
}
