// Missing project interfaces: written from EndpointService, which reads these endpoint capabilities.
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.Endpoints
{
    /// <summary>
    /// An endpoint whose health check runs in a container image.
    /// </summary>
    public interface IEndpointWithHealthCheckImage
    {
        DeploymentActionContainer? Container { get; }
    }

    /// <summary>
    /// An endpoint that presents client certificates, by certificate id.
    /// </summary>
    public interface IEndpointWithClientCertificates
    {
        IEnumerable<string> ClientCertificateIds { get; }
    }

    /// <summary>
    /// An endpoint that trusts server certificates, by certificate id.
    /// </summary>
    public interface IEndpointWithServerCertificates
    {
        IEnumerable<string> ServerCertificateIds { get; }
    }

    /// <summary>
    /// Marks an endpoint whose certificate is expanded from variables.
    /// </summary>
    public interface IEndpointWithExpandableCertificate
    {
    }
}
