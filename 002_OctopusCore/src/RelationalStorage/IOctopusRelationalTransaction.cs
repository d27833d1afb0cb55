namespace Octopus.Core.RelationalStorage;

/// <summary>
/// A named transaction whose reads and writes go through the permission and space filters of its
/// query context; call Commit or CommitAsync to complete the work.
/// </summary>
public interface IOctopusRelationalTransaction : IOctopusQueryExecutor, IRelationalTransaction
{
}
