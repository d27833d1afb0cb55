/*
 * Endpoint contract whose thumbprint and URI are both settable by callers.
 */
using System;

namespace Octopus.Core.Model.Machines.Endpoints
{
    public interface ITentacleEndpoint
    {
        string Thumbprint { get; set; }
        Uri Uri { get; set; }
    }
}
