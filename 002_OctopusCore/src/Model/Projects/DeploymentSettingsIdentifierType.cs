/*
 * Source of deployment settings; Database 0 and Git 1 are pinned explicitly.
 */
namespace Octopus.Core.Model.Projects
{
    public enum DeploymentSettingsIdentifierType
    {
        Database = 0,
        Git = 1,
    }
}
