/*
 * Sets the server node name and returns a bool.
 */
namespace Octopus.Core.Configuration
{
    public interface IWritableServerNodeNameConfiguration : IServerNodeName
    {
        bool SetServerNodeName(string nodeName);
    }
}
