/*
 * Enforces maintenance mode. While the tracker reports it active, a mutating request from an
 * authenticated user to a non-excluded path must pass a create-permission check on
 * RequestSubjectToMaintenanceMode before it continues. The check runs inside a unit of work, in a
 * child Autofac scope that has only the registrations needed for the query executor and audits.
 * The excluded paths are the maintenance configuration, login and logout endpoints, plus every
 * authentication provider's URLs, all normalized to lowercase without trailing slashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Http;
using Octopus.Core;
using Octopus.Core.Features.Maintenance;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Authentication.Extensions;

namespace CalvaDor.Web.Middleware
{
    internal class MaintenanceModeMiddleware
    {
        /// <summary>
        /// Computed in the constructor by InitializeExcludedUrls.
        /// </summary>
        private readonly Lazy<string[]> excludedUrls;
        private readonly RequestDelegate next;
        private readonly IEnumerable<IAuthenticationProvider> authenticationProviders;
        readonly ILifetimeScope lifetimeScope;
        private readonly IMaintenanceModeTracker maintenanceModeTracker;
        /// <summary>
        /// One shared instance serves as the resource for every permission check.
        /// </summary>
        static readonly RequestSubjectToMaintenanceMode RequestSubjectToMaintenanceMode = new();

        public MaintenanceModeMiddleware(RequestDelegate next,
            IEnumerable<IAuthenticationProvider> authenticationProviders,
            ILifetimeScope lifetimeScope,
            IMaintenanceModeTracker maintenanceModeTracker)
        {
            this.next = next;
            this.authenticationProviders = authenticationProviders;
            this.lifetimeScope = lifetimeScope;
            this.maintenanceModeTracker = maintenanceModeTracker;

            this.excludedUrls = new(InitializeExcludedUrls());
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // The conditions are checked in order and stop at the first false one, so the
            // permission check runs only for authenticated principals; anonymous or non-mutating
            // requests pass straight through.
            if (await maintenanceModeTracker.IsInMaintenanceModeAsync(context.RequestAborted) &&
                IsRequestSubjectToMaintenanceMode(context.Request) &&
                context.User is IOctopusPrincipalInternal { IsAuthenticated: true } principal)
            {
                // The child scope is disposed asynchronously when InvokeAsync finishes, which is
                // after next has run.
                await using var scope = lifetimeScope.BeginLifetimeScope(builder =>
                {
                    // register the minimum amount of types that might be needed to record audits
                    builder.Register(_ => SpacePartitionsDefinition.SystemOnly()).As<SpacePartitionsDefinition>();

                    builder.RegisterInstance(principal).As<IOctopusPrincipalInternal>();
                    builder.RegisterModule(new ServerStorageModule());
                    builder.RegisterType<SpacesCache>().As<ISpacesCache>().InstancePerLifetimeScope();
                });

                // If AssertCanCreate throws, the exception leaves InvokeAsync before next is
                // called, so the request goes no further.
                await scope.Resolve<IUnitOfWorkExecutor>()
                    .Execute<IOctopusQueryExecutor>(async (queryExecutor, _) =>
                        {
                            await Task.CompletedTask;
                            queryExecutor
                                .GetAccessChecker<RequestSubjectToMaintenanceMode>()
                                .AssertCanCreate(RequestSubjectToMaintenanceMode);
                        },
                        context.RequestAborted,
                        nameof(MaintenanceModeMiddleware) + '.' + nameof(InvokeAsync));
            }

            await next(context);
        }

        private string[] InitializeExcludedUrls()
        {
            // Provider URLs lose any leading or trailing '~', are lowercased and lose trailing
            // slashes, so "~/API/Users/Authenticate/" becomes "/api/users/authenticate"; Union
            // drops duplicates.
            var formsProviders = authenticationProviders.SelectMany(p => p.GetAuthenticationUrls()
                .Select(url => RemoveTrailingSlash(url.Trim('~').ToLowerInvariant())));
            return new[] {"/api/maintenanceconfiguration", "/api/users/login", "/api/users/logout"}
                .Union(formsProviders).ToArray();
        }

        /// <summary>
        /// Matching is exact after lowercasing and trimming trailing slashes, so
        /// "/API/Users/Login/" is excluded but a longer subpath is not.
        /// </summary>
        private bool IsRequestSubjectToMaintenanceMode(HttpRequest request)
        {
            // !!!!ONLY!!!! add to this list if absolutely essential...the whole point of maintenance mode is
            // that we're making no mutations during certain server operations.
            // that said, we can't fully turn off the server either (since we shutdown after we finish our maintenance
            // so we need some way we can keep reds. to the minimum so the user can log back in
            return request.Method.IsMutatingRequest() &&
                   !excludedUrls.Value.Contains(RemoveTrailingSlash(request.Path.Value.ToLowerInvariant()));
        }
        /// <summary>
        /// Strips every trailing slash, so "/" becomes an empty string.
        /// </summary>
        string RemoveTrailingSlash(string path) => path.TrimEnd('/');
    }
}
