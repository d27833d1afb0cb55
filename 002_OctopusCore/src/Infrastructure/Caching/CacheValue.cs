/*
 * Holds one mutable string value supplied at construction.
 */
namespace Octopus.Core.Infrastructure.Caching;

public class CacheValue
{
    public CacheValue(string value)
    {
        this.Value = value;
    }

    public string Value { get; set; }
}
