using System;
using System.Collections.Generic;
using Halibut.ServiceModel;
using Octopus.Tentacle.Contracts;
using Octopus.Tentacle.Contracts.Capabilities;
using Octopus.Tentacle.Contracts.KubernetesScriptServiceV1;
using Octopus.Tentacle.Contracts.ScriptServiceV2;

namespace CalvaDor.Communications;

/// <summary>
/// Our server is configured as a client only, this means any attempt to call any other services
/// will fail. At present we only register this class as a handler for the various tentacle service
/// types, and any communication to the various services on the server will come in the form of a RPC call
/// over TCP.
/// NOTE: If at some point we decide service on the server should accept service calls over an HTTP Halibut connection,
/// we will need to remove this check. The change should be relatively straightforward because a new "connection" type is
/// used for this kind of communication where the messages don't need to be converted to/from JSON, as they do for RPC.
/// </summary>
public class OctopusServiceFactory : IServiceFactory
{
    /// <summary>
    /// A new array is built on every read. These are the service contracts the server calls on
    /// agents; it never hosts them.
    /// </summary>
    public IReadOnlyList<Type> RegisteredServiceTypes => new[]
    {
        typeof(IScriptService),
        typeof(IFileTransferService),
        typeof(IScriptServiceV2),
        typeof(ICapabilitiesServiceV2),
        typeof(IKubernetesScriptServiceV1),
    };
    /// <summary>
    /// This always throws, whatever the service name, so any inbound attempt to invoke a service on
    /// the server fails.
    /// </summary>
    public IServiceLease CreateService(string serviceName)
    {
        throw new InvalidOperationException($"An attempt was made to call the service '{serviceName}' on this machine, but this server has been configured to be a client only.");
    }
}
