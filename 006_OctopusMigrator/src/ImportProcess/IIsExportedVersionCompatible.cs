using Octopus.Versioning;

namespace Octopus.Migrator.ImportProcess
{
    /// <summary>
    /// Decides whether files exported by one version can be imported into an instance of another.
    /// </summary>
    public interface IIsExportedVersionCompatible
    {
        bool IsCompatible(IVersion exportVersion, IVersion instanceVersion);
    }
}
