/*
 * Supplies a sequence of saga server task names.
 */
namespace Octopus.Core.Tasks
{
    public interface ISagaServerTaskNames
    {
        IEnumerable<string> GetNames();
    }
}
