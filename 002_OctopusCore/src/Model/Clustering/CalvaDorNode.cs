/*
 * Describes a cluster node as a stored entity whose id is the fixed prefix, a hyphen and the node
 * name; BuildId and ExtractNameFromId convert between the two forms.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Data.Model;
using static System.String;

namespace Octopus.Core.Model.Clustering
{
    [Table("CalvaDorNode")]
    public class CalvaDorNode : Aggregate, IId, INamed
    {
        public const int DefaultMaxConcurrentTasks = 5;
        public static readonly string IdPrefix = "CalvaDorNodes";

        public CalvaDorNode(string name, int maxConcurrentTasks)
        {
            Id = BuildId(name);
            Name = name;
            MaxConcurrentTasks = maxConcurrentTasks;
        }

        public string Id { get; set; }

        public string Name { get; set; }
        public int MaxConcurrentTasks { get; set; }

        public bool IsInMaintenanceMode { get; set; }

        public static string BuildId(string name)
        {
            // A node named "web1" gets id "CalvaDorNodes-web1".
            return IdPrefix + "-" + name;
        }

        public static string ExtractNameFromId(string id)
        {
            // Removes every occurrence of the prefix and hyphen, not only a leading one, so
            // "CalvaDorNodes-web1" gives "web1"; a null id gives null.
            return id?.Replace(IdPrefix + "-", Empty);
        }
    }
}
