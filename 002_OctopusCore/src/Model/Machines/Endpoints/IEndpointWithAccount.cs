/*
 * Implemented by endpoints that refer to an account by its id.
 */
namespace Octopus.Core.Model.Machines.Endpoints
{
    public interface IEndpointWithAccount
    {
        string AccountId { get; }
    }
}
