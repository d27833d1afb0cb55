/*
 * Answers questions about an Endpoint by testing which capability interfaces it implements. Most
 * TryGet methods pass a lambda that reads one interface property to a shared generic TryGet,
 * together with a check that decides whether the value read counts as present. Account IDs are the
 * exception: step package endpoints have no account interface, so their IDs come from the injected
 * step package input processor. The service keeps no state of its own beyond that processor, so
 * calls can be made in any order.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines
{
    public partial class EndpointService : IEndpointService
    {
        readonly IStepPackageInputProcessor stepPackageInputProcessor;

        public EndpointService(IStepPackageInputProcessor stepPackageInputProcessor)
        {
            this.stepPackageInputProcessor = stepPackageInputProcessor;
        }

        /// <summary>
        /// The out array starts empty and is never null. An endpoint that implements
        /// IEndpointWithAccount returns from the first branch whether or not it succeeds, so it
        /// never reaches the step package branch.
        /// </summary>
        public bool TryGetAccountIds(Endpoint endpoint, out string[] accountIds)
        {
            accountIds = Array.Empty<string>();

            if (endpoint is IEndpointWithAccount endpointWithAccount)
            {
                var success = TryGet(endpoint, (IEndpointWithAccount x) => x.AccountId, out var accountId);
                if (success)
                {
                    // The null-forgiving operator is used because success means the shared
                    // validity check already rejected null.
                    accountIds = new[] { accountId! };
                }
                return success;
            }

            if (endpoint is StepPackageEndpoint stepPackageEndpoint)
            {
                var mapping = stepPackageEndpoint.Inputs;
                // The processor maps the target type, package version and raw inputs to tuples,
                // and only the second item of each tuple, the account ID, is kept. An empty result
                // falls through and returns false, leaving the empty array in place.
                var accountMapping = stepPackageInputProcessor.GetAccountIds(endpoint.DeploymentTargetType.Id, stepPackageEndpoint.StepPackageVersion, mapping).ToList();
                if (accountMapping.Any())
                {
                    accountIds = accountMapping.Select((tuple, _) => tuple.Item2).ToArray();
                    return true;
                }
            }

            return false;
        }

        public bool TryGetHealthCheckContainer(Endpoint endpoint, out DeploymentActionContainer? container)
        {
            // A container counts as usable only when it exists and names a non-blank image. For
            // example, an Image of "  " is rejected.
            bool IsValidDeploymentActionContainer([NotNullWhen(true)] DeploymentActionContainer? x)
            {
                return x != null && !string.IsNullOrWhiteSpace(x.Image);
            }

            return TryGet(endpoint, (IEndpointWithHealthCheckImage x) => x.Container, IsValidDeploymentActionContainer, out container);
        }

        public bool TryGetThumbprint(Endpoint endpoint, out string? thumbprint)
        {
            return TryGet(endpoint, (IEndpointWithThumbprint x) => x.Thumbprint, out thumbprint);
        }

        public bool TryGetDefaultWorkerPoolId(Endpoint endpoint, out string? defaultWorkerPoolId)
        {
            return TryGet(endpoint, (IRunsOnAWorker x) => x.DefaultWorkerPoolId, out defaultWorkerPoolId);
        }

        public bool TryGetClientCertificates(Endpoint endpoint, out IEnumerable<string>? clientCertificateIds)
        {
            return TryGet(endpoint, (IEndpointWithClientCertificates x) => x.ClientCertificateIds, out clientCertificateIds);
        }

        public bool TryGetServerCertificates(Endpoint endpoint, out IEnumerable<string>? serverCertificateIds)
        {
            return TryGet(endpoint, (IEndpointWithServerCertificates x) => x.ServerCertificateIds, out serverCertificateIds);
        }

        public bool HasExpandableCertificate(Endpoint endpoint)
        {
            return endpoint is IEndpointWithExpandableCertificate;
        }

        public bool TryGetProxyId(Endpoint endpoint, out string? proxyId)
        {
            return TryGet(endpoint, (IEndpointWithProxy x) => x.ProxyId, out proxyId);
        }

        /// <summary>
        /// ExecutionsEndpoint does its own proxy lookup, so this overload only forwards to it.
        /// </summary>
        public bool TryGetProxyId(ExecutionsEndpoint endpoint, out string? proxyId)
        {
            return endpoint.TryGetProxyId(out proxyId);
        }

        /// <summary>
        /// Endpoints without a proxy are left untouched rather than raising an error.
        /// </summary>
        public void RemoveProxy(Endpoint endpoint)
        {
            if (endpoint is IEndpointWithProxy x)
                x.ProxyId = null;
        }

        public bool RunsOnWorker(Endpoint endpoint)
        {
            return endpoint is IRunsOnAWorker;
        }

        /// <summary>
        /// Whitespace-only strings are rejected as well as null and empty ones.
        /// </summary>
        static bool IsValidString([NotNullWhen(true)] string? s)
        {
            return !string.IsNullOrWhiteSpace(s);
        }

        /// <summary>
        /// The comparison with default rejects value-type defaults as well as null. For example, an
        /// int of 0 or a bool of false counts as missing.
        /// </summary>
        static bool IsValidObject<TResult>([NotNullWhen(true)] TResult? r)
        {
            return r != null && !Equals(r, default(TResult));
        }

        /// <summary>
        /// This is the overload used by most accessors: it plugs IsValidObject in as the validity
        /// check.
        /// </summary>
        static bool TryGet<T, TResult>(Endpoint endpoint,
                                       Func<T, TResult> retriever,
                                       [MaybeNullWhen(false)] out TResult result)
        {
            return TryGet(endpoint, retriever, IsValidObject, out result);
        }
    }
}
