/*
 * Loads and saves the path configuration as a whole.
 */
using Octopus.Core.Model.Configuration;

namespace Octopus.Core.Configuration
{
    public interface IPathConfigurationStore
    {
        PathConfiguration LoadPathConfiguration();
        void Save(PathConfiguration pathConfiguration);
    }
}
