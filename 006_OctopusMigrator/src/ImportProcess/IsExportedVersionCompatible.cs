using Octopus.Versioning;

namespace Octopus.Migrator.ImportProcess
{
    /// <summary>
    /// An export is imported only into an instance of the same major and minor version: the
    /// document shapes change between minor versions, while patches keep them.
    /// </summary>
    public class IsExportedVersionCompatible : IIsExportedVersionCompatible
    {
        public bool IsCompatible(IVersion exportVersion, IVersion instanceVersion)
        {
            return exportVersion.Major == instanceVersion.Major && exportVersion.Minor == instanceVersion.Minor;
        }
    }
}
