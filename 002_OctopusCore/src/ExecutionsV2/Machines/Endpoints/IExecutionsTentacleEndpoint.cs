/*
 * Describes a tentacle endpoint. TryGetThumbPrint always outputs the thumbprint but returns false
 * when it is null, empty or whitespace.
 */
using System;

namespace Octopus.Core.ExecutionsV2.Machines.Endpoints;

public interface IExecutionsTentacleEndpoint
{
    string Thumbprint { get; }
    Uri Uri { get; }

    bool TryGetThumbPrint(out string thumbPrint)
    {
        thumbPrint = Thumbprint;
        return !string.IsNullOrWhiteSpace(Thumbprint);
    }
}
