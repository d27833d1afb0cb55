/*
 * Persistable document type with a single read-only string Id and no other data.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Model.Server
{
    public class SystemReport : IId, ICanBePersisted
    {
        public SystemReport()
        {
        }

        public string Id { get; }
    }
}
