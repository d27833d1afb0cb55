/*
 * Registers the Nevermore mapping for CalvaDorNode. It widens the Id column to IdColumnLength and
 * stores Name, MaxConcurrentTasks and IsInMaintenanceMode as columns of their own.
 */
using Nevermore.Mapping;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Clustering
{
    /// <summary>
    /// Maps a node within an Octopus HA cluster
    /// </summary>
    [DocumentTypeAuditFilter(Enabled = true)]
    public class CalvaDorNodeMap : DocumentMap<CalvaDorNode>
    {
        public static readonly int IdColumnLength = 250;

        public CalvaDorNodeMap()
        {
            IdColumn.MaxLength = IdColumnLength;
            Column(m => m.Name).WithMaxLength(200);
            Column(m => m.MaxConcurrentTasks);
            Column(m => m.IsInMaintenanceMode);
        }
    }
}
