/*
 * Contract for reading and writing the server node's name as a string.
 */
namespace Octopus.Core.Configuration
{
    public interface IServerNodeNameConfiguration
    {
        string ServerNodeName { get; set; }
    }
}
