/*
 * Gives endpoints a read-only thumbprint string; nothing here sets it.
 */
namespace Octopus.Core.Model.Machines.Endpoints
{
    public interface IEndpointWithThumbprint
    {
        string Thumbprint { get; }
    }
}
