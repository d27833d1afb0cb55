using Nevermore;
using Octopus.Data.Model;
using Nevermore.Mapping;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Clustering
{
    /// <summary>
    /// A hook so Nevermore can help us run DeleteStatements, even though Mutex is never actually saved via Nevermore
    /// </summary>
    public class Mutex : IId
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// Lock rows are kept out of auditing.
    /// </summary>
    [DocumentTypeAuditFilter(Enabled = false)]
    public class MutexMap : DocumentMap<Mutex>
    {
        public MutexMap()
        {
            // Lock names must fit within 450 characters.
            IdColumn.MaxLength = 450;
        }
    }
}
