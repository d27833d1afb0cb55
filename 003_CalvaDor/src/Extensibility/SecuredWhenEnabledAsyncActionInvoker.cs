/*
 * Adds a user check after the prechecks that the base invoker runs with its action and
 * configuration store. ExecutionPrechecks returns a response to stop the request, or null to let
 * it go on. The base checks run first, and any response they produce is returned unchanged, so in
 * that case the user is never examined.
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
    public class SecuredWhenEnabledAsyncActionInvoker<TAction, TConfigurationStore> : AnonymousWhenEnabledAsyncActionInvoker<TAction, TConfigurationStore>
        where TAction : IAsyncApiAction
        where TConfigurationStore : IExtensionConfigurationStore
    {
        /// <summary>
        /// One per closed generic type, shared by all its instances.
        /// </summary>
        static readonly UnauthorisedRegistration Unauthorised = new UnauthorisedRegistration();

        public SecuredWhenEnabledAsyncActionInvoker(TAction action, TConfigurationStore configurationStore) : base(action, configurationStore)
        {
        }

        public override async Task<IOctoResponseProvider> ExecutionPrechecks(IOctoRequest request,
            CancellationToken cancellationToken)
        {
            // Order matters: a non-null base result short-circuits before the authentication test
            // below.
            var response = await base.ExecutionPrechecks(request, cancellationToken);
            if (response != null) return response;

            // Unlike SecuredAsyncActionInvoker, this refuses both a missing user and one whose
            // Identity reports IsAuthenticated as false.
            if (request.User is null or { Identity.IsAuthenticated: false })
            {
                return Unauthorised.Response();
            }

            // Null signals that every check passed and the action may run.
            return null;
        }
    }
}
