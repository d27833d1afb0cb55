/*
 * Defines two small interfaces, one exposing an endpoint's fingerprint string and one exposing its
 * host name.
 */
namespace Octopus.Core.Model.Machines.Endpoints
{
    public interface IEndpointWithFingerprint
    {
        string Fingerprint { get; }
    }

    public interface IEndpointWithHostname
    {
        string Host { get; }
    }
}
