/*
 * Exposes an IRawRelationalStore through a get-only RelationalStore property.
 */
namespace Octopus.Core.RelationalStorage
{
    public interface IRelationalStoreFactory
    {
        IRawRelationalStore RelationalStore { get; }
    }
}
