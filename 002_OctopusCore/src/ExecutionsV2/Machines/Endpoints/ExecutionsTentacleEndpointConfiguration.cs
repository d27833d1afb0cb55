/*
 * Holds a tentacle endpoint's URI, certificate thumbprint and communication mode, all set once in
 * the constructor; the private setters give outside code no way to change them afterwards.
 */
using System;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.Machines.Endpoints;

public class ExecutionsTentacleEndpointConfiguration : IExecutionsTentacleEndpoint
{
    public ExecutionsTentacleEndpointConfiguration(Uri uri,
                                                   string thumbprint,
                                                   ExecutionsTentacleCommunicationMode tentacleCommunicationMode)
    {
        Uri = uri;
        Thumbprint = thumbprint;
        TentacleCommunicationMode = tentacleCommunicationMode;
    }

    public Uri Uri { get; private set; }

    public string Thumbprint { get; private set; }

    public ExecutionsTentacleCommunicationMode TentacleCommunicationMode { get; private set; }
}
