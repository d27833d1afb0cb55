namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    /// <summary>
    /// Maps a permission to the scope kinds the migration may apply to it.
    /// </summary>
    public interface IDbPermissionScopes
    {
        /// <summary>
        /// Get the scope types that would be valid for a given permission.
        /// </summary>
        PermissionScopeRelationshipForLvsMigration[] GetScopeRelationshipsFor(PermissionForLvsMigration permission);
    }
}
