/*
 * Runs a wrapped API action only for a user whose permission set, passed through LimitToSystem,
 * holds Permission.ConfigureServer. Execute first casts the request's user to IOctopusPrincipal; a
 * failed cast gives the unauthorised response straight away. Otherwise the user's id is used to
 * load a principal through IOctopusPrincipalLoader. The permission test is made on that loaded
 * principal, not on the one attached to the request.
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
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration;
using Octopus.Core.Resources;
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
    public class SecuredWithConfigureServerPermissionAsyncActionInvoker<TAction> : IAsyncActionInvoker, IEndpointActionWrapper<TAction>
        where TAction : IAsyncApiAction
    {
        readonly TAction Action;
        /// <summary>
        /// Used once per request, and only after the cast succeeds, to fetch the principal whose
        /// permissions are tested.
        /// </summary>
        readonly IOctopusPrincipalLoader octopusPrincipalLoader;
        static readonly UnauthorisedRegistration Unauthorised = new UnauthorisedRegistration();

        public SecuredWithConfigureServerPermissionAsyncActionInvoker(TAction action, IOctopusPrincipalLoader octopusPrincipalLoader)
        {
            Action = action;
            this.octopusPrincipalLoader = octopusPrincipalLoader;
        }

        public Type ActionType => typeof(TAction);

        public async Task<IOctoResponseProvider> Execute(IOctoRequest request, CancellationToken token)
        {
            // The as cast yields null both for a missing user and for a user of any other
            // principal type, and both are refused.
            var ocPrincipal = request.User as IOctopusPrincipal;
            var hasSystemPermission = ocPrincipal != null;
            // The loader is only called when the cast succeeded, so a null principal never reaches
            // ocPrincipal.Id.
            if (hasSystemPermission)
                hasSystemPermission = await UserHasConfigureServerPermission(ocPrincipal.Id.ToUserId(), token);
            // Reached with true only when the cast succeeded and the loaded principal holds the
            // permission.
            if (hasSystemPermission)
                return await Action.ExecuteAsync(request);
            else
                return await Task.FromResult(Unauthorised.Response());
        }

        async Task<bool> UserHasConfigureServerPermission(UserId userId, CancellationToken cancellationToken)
        {
            // The descriptor carries this method's name as its source.
            var currentUserPrincipal = await octopusPrincipalLoader.GetPrincipalForUser(
                userId,
                AuthenticationSourceDescriptor.None(nameof(UserHasConfigureServerPermission)),
                cancellationToken);
            // A principal the loader cannot find makes Execute throw instead of returning the
            // unauthorised response.
            if (currentUserPrincipal == null)
                throw new InvalidOperationException($"Principal for user with ID {userId} not found");
            // The permission set is narrowed by LimitToSystem before being tested, so the result
            // depends on what that narrowing keeps.
            return currentUserPrincipal.PermissionSet.LimitToSystem().HasPermission(Permission.ConfigureServer);
        }
    }
}
