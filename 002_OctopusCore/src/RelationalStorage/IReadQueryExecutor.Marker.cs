/*
 * Declares an empty marker interface, which the write executor extends.
 */
namespace Octopus.Core.RelationalStorage;

public interface IReadQueryExecutor
{
}
