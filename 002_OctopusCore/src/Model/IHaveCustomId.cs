/*
 * Implemented by types that supply their own initial custom id.
 */
namespace Octopus.Core.Model
{
    public interface IHaveCustomId
    {
        string GetInitialCustomId();
    }
}
