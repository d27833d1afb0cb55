/*
 * Exposes the name of this server node.
 */
namespace Octopus.Core.Configuration
{
    public interface IServerNodeName
    {
        string ServerNodeName { get; }
    }
}
