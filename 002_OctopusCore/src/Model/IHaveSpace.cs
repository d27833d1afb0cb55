/*
 * Implemented by types that belong to a space, identified by its id.
 */
namespace Octopus.Core.Model
{
    public interface IHaveSpace
    {
        string SpaceId { get; set; }
    }
}
