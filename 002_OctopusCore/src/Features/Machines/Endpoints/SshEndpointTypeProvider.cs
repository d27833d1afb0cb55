/*
 * Describes SSH deployment targets to the target-type extension point. It links the Ssh type to
 * its API resource, a validator, the key-pair and username/password account types, and an endpoint
 * mapper that reads accounts and proxies from stores resolved out of the caller's lifetime scope.
 * It also yields usage metrics about SSH endpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using FluentValidation;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Persistence;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Features.Machines.Endpoints
{
    class SshEndpointTypeProvider : IDeploymentTargetTypeProvider
    {
        public IActionHandler HealthCheckActionHandlerForTargetType => null;

        public DeploymentTargetType DeploymentTargetType => DeploymentTargetType.Ssh;
        public Type ApiType => typeof(Resources.Endpoints.SshEndpointResource);
        /// <summary>
        /// Each read creates a fresh validator instance.
        /// </summary>
        public IValidator Validator => new SshEndpointValidator();
        public IEnumerable<AccountType> SupportedAccountTypes
        {
            get
            {
                yield return AccountTypes.SshKeyPairAccountType;
                yield return AccountTypes.UsernamePasswordAccountType;
            }
        }
        public IEnumerable<(string, object)> GetFeatureUsage(IEndpointMetricContext context)
        {
            // Materialising the endpoints once lets both metrics count the same list without
            // enumerating the context twice.
            var sshEndpoints = context.GetEndpoints<SshEndpoint>().ToList();

            yield return ("sshconnections", sshEndpoints.Count);
            // Only endpoints with a non-empty DotNetCorePlatform count, so five endpoints with two
            // set yield ("sshconnections", 5) and ("sshdotnetcore", 2).
            yield return ("sshdotnetcore", sshEndpoints.Count(sshEndpoint => !string.IsNullOrEmpty(sshEndpoint.DotNetCorePlatform)));
        }
        public IMapEndpoint GetMapper(ILifetimeScope scope)
        {
            return new SshEndpointMapper(scope.Resolve<IReadOnlyDocumentStore<SpaceAccount, string>>(), scope.Resolve<IReadOnlyDocumentStore<Proxy, string>>());
        }
    }
}
