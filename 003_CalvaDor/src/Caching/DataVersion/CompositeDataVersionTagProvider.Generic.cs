/*
 * Builds a composite data version tag provider from two table-level providers, one for each type
 * parameter, in the order TFirst then TSecond. Callers name the two data-versioned types instead
 * of building the providers themselves.
 */
using Octopus.Core.Model;

namespace CalvaDor.Caching.DataVersion
{
    public class CompositeDataVersionTagProvider<TFirst, TSecond> : CompositeDataVersionTagProvider
        where TFirst : IHaveDataVersion
        where TSecond : IHaveDataVersion
    {
        public CompositeDataVersionTagProvider() : base(
            new TableDataVersionTagProvider<TFirst>(),
            new TableDataVersionTagProvider<TSecond>())
        {
        }
    }
}
