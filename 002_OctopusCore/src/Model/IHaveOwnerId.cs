/*
 * Exposes the owner id as a string.
 */
namespace Octopus.Core.Model
{
    public interface IHaveOwnerId
    {
        string OwnerId { get; }
    }
}
