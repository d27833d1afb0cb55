/*
 * Usage record for a worker, with a string id and a name, both settable.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships;

class WorkerUsage : IUsageResult<string>
{
    public string Id { get; set; }
    public string Name { get; set; }
}
