/*
 * A single named check: Description labels it, and Execute runs it against the database context
 * and returns an IResult.
 */
using Octopus.Data;
using Octopus.Core.Persistence.Database;

namespace CalvaDor.Orchestration.ServerTasks.SystemIntegrityCheck;

public interface ISystemIntegrityCheck
{
    string Description { get; }
    IResult Execute(OctopusDbContext dbContext);
}
