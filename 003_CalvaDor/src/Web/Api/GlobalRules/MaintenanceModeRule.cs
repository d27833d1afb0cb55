/*
 * Acts as a before-pipeline rule that rejects mutating requests with 403 Forbidden while
 * maintenance mode is on. Exceptions are a fixed set of URLs and Octopus administrators. The
 * excluded URL set is static, built lazily once from the authentication providers of the first
 * instance to run. Maintenance state is read from the database on each mutating request that is
 * not exempt, so a toggle takes effect on the next request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nancy;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Api.GlobalRules
{
    class MaintenanceModeRule : IPipelineBeforeRule
    {
        /// <summary>
        /// Shared across all instances and filled on the first BeforeAsync call. Holds lower-cased
        /// paths without a trailing slash, so lookups must normalise the same way.
        /// </summary>
        static IEnumerable<string> excludedUrls;
        static readonly object InitializeSync = new object();
        readonly IRawRelationalStore store;
        readonly IEnumerable<IAuthenticationProvider> authenticationProviders;

        public MaintenanceModeRule(IRawRelationalStore store, IEnumerable<IAuthenticationProvider> authenticationProviders)
        {
            this.store = store;
            this.authenticationProviders = authenticationProviders;
        }
        
        public string Description => "When Maintenance Mode is enabled it will prevent the processing of non readonly actions, except for Octopus Administrators";
        
        public Task<Response> BeforeAsync(NancyContext context, CancellationToken cancellationToken)
        {
            // Must run before IsRequestSubjectToMaintenanceMode, which reads excludedUrls without
            // a null check.
            InitializeExcludedUrls();
            
            var tcs = new TaskCompletionSource<Response>();
            if (IsRequestSubjectToMaintenanceMode(context.Request))
            {
                // Administrators are let through before the database read, so their requests never
                // load the configuration.
                if (OctopusPrincipal.IsEstablished && OctopusPrincipal.Current.IsOctopusAdministrator())
                {
                    tcs.SetResult(null);
                    return tcs.Task;
                }

                MaintenanceConfiguration config;
                // A short read transaction loads the singleton configuration; LoadRequired is used
                // because a record is expected to exist.
                using (var transaction = store.BeginTransaction(Nevermore.RetriableOperation.Read, nameof(MaintenanceModeRule)))
                {
                    config = transaction.LoadRequired<MaintenanceConfiguration>(MaintenanceConfiguration.SingletonId);
                }
                
                if (config.IsInMaintenanceMode)
                {
                    var response = ErrorResponse.FromMessage(HttpStatusCode.Forbidden, "Sorry, but your changes could not be persisted because this server is currently undergoing maintenance. Please wait, or contact your Octopus administrator.");
                    tcs.SetResult(response);
                    return tcs.Task;
                }
            }
            
            // A null result lets the request continue down the pipeline: reads, excluded URLs, and
            // requests made while maintenance mode is off.
            tcs.SetResult(null);
            return tcs.Task;
        }

        void InitializeExcludedUrls()
        {
            // Double-checked locking: the outer check avoids taking the lock after setup, and the
            // inner check stops two threads that both saw null from building the set twice.
            if (excludedUrls == null)
            {
                lock (InitializeSync)
                {
                    if (excludedUrls == null)
                    {
                        // Provider URLs are trimmed of '~' at both ends, lower-cased and stripped
                        // of one trailing slash. For example, "~/api/users/authenticate/" becomes
                        // "/api/users/authenticate".
                        var authenticationUrls = authenticationProviders
                            .SelectMany(provider => provider.GetAuthenticationUrls()
                                .Select(url => RemoveTrailingSlash(url.Trim('~').ToLowerInvariant())));
                        excludedUrls = new[]
                        {
                            "/api/maintenanceconfiguration",
                            "/api/users/login",
                            "/api/users/logout"
                        }.Union(authenticationUrls)
                         .ToArray();
                    }
                }
            }
        }

        bool IsRequestSubjectToMaintenanceMode(Request request)
        {
            if (request.IsMutatingRequest())
            {
                // The request path is normalised the same way before lookup, so
                // "/API/Users/Login/" matches "/api/users/login".
                return !excludedUrls.Contains(RemoveTrailingSlash(request.Url.Path.ToLowerInvariant()));
            }

            return false;
        }

        /// <summary>
        /// Removes exactly one trailing slash: "/a/" becomes "/a", "/a//" becomes "/a/", and "/"
        /// becomes the empty string. An empty string is returned unchanged, because LastIndexOf
        /// gives -1 and the lastSlash &gt; -1 check fails.
        /// </summary>
        string RemoveTrailingSlash(string path)
        {
            var lastSlash = path.LastIndexOf('/');
            return (lastSlash == path.Length - 1 && lastSlash > -1) ? path.Substring(0, lastSlash) : path;
        }
    }
}
