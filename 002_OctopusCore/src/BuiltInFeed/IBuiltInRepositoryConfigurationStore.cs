/*
 * Gets and sets the packages directory; the setter returns the stored absolute path.
 */
namespace Octopus.Core.BuiltInFeed
{
    public interface IBuiltInRepositoryConfigurationStore
    {
        string GetPackagesDirectory();
        string SetPackagesDirectory(string path);
    }
}
