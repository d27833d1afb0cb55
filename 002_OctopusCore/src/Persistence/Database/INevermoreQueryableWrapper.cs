/*
 * Exposes a raw debug view of a wrapped query as a string.
 */
namespace Octopus.Core.Persistence.Database;

public interface INevermoreQueryableWrapper
{
    public string RawDebugView();
}
