/*
 * Reads optional details out of an Endpoint using Try methods that return a bool and give the
 * value through an out parameter, following the Try pattern. RemoveProxy changes the endpoint,
 * while RunsOnWorker and HasExpandableCertificate simply answer yes or no.
 */
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines
{
    public interface IEndpointService
    {
        bool TryGetAccountIds(Endpoint endpoint, out string[] accountIds);
        bool TryGetHealthCheckContainer(Endpoint endpoint, out DeploymentActionContainer container);
        bool TryGetThumbprint(Endpoint endpoint, out string thumbprint);
        bool TryGetDefaultWorkerPoolId(Endpoint endpoint, out string defaultWorkerPoolId);
        bool TryGetClientCertificates(Endpoint endpoint, out IEnumerable<string> clientCertificateIds);
        bool TryGetServerCertificates(Endpoint endpoint, out IEnumerable<string> serverCertificateIds);
        bool HasExpandableCertificate(Endpoint endpoint);
        bool TryGetProxyId(Endpoint endpoint, out string proxyId);

        /// <summary>
        /// This overload reads the proxy id from an ExecutionsEndpoint instead of an Endpoint.
        /// </summary>
        bool TryGetProxyId(ExecutionsEndpoint endpoint, out string proxyId);

        void RemoveProxy(Endpoint endpoint);

        bool RunsOnWorker(Endpoint endpoint);
    }
}
