/*
 * Holds the server URI and offers a way to reset.
 */
namespace Octopus.Core.Configuration
{
    public interface IServerConfigurationMemento
    {
        string ServerUri { get;  }
        void Reset();
    }
}
