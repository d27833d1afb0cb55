/*
 * Gets the log directory path, and sets it with a call that returns a string.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Tasks
{
    public interface IActivityLogConfigurationStore
    {
        string GetLogDirectory();
        string SetLogDirectory(string path);
    }
}
