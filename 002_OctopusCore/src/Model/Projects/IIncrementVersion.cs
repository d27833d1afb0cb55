/*
 * Lets an object advance its own version in place.
 */
namespace Octopus.Core.Model.Projects
{
    public interface IIncrementVersion
    {
        void IncrementVersion();
    }
}
