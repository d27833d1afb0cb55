/*
 * Implemented by endpoints that refer to a proxy by id, settable after construction.
 */
namespace Octopus.Core.Model.Machines.Endpoints
{
    public interface IEndpointWithProxy
    {
        string ProxyId { get; set; }
    }
}
