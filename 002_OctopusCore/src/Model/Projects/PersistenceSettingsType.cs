/*
 * Project storage choice; Database is first, so it is the zero value.
 */
namespace Octopus.Core.Model.Projects
{
    public enum PersistenceSettingsType
    {
        Database,
        VersionControlled
    }
}
