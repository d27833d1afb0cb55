/*
 * Exposes whether an instance is read-only.
 */
namespace Octopus.Core.Model
{
    public interface ICouldBeReadOnly
    {
        bool IsReadOnly { get; }
    }
}
