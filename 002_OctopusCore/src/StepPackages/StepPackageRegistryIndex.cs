/*
 * Keeps a thread-safe set of step package identifiers in a ConcurrentDictionary whose byte values
 * are unused, so only the keys carry meaning. Enumeration, Contains, TryAdd and Reset all work on
 * those keys. TryAdd returns false for an identifier that is already present.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.StepPackages
{
    public class StepPackageRegistryIndex : IEnumerable<StepPackageIdentifier>
    {
        readonly ConcurrentDictionary<StepPackageIdentifier, byte> identifiers;

        public StepPackageRegistryIndex(IEnumerable<StepPackageIdentifier>? identifiers = null)
        {
            // Each initial identifier becomes a key with a placeholder value of 0. With no
            // identifiers, the index starts empty.
            this.identifiers = identifiers is not null ? new ConcurrentDictionary<StepPackageIdentifier, byte>(identifiers.Select(i => new KeyValuePair<StepPackageIdentifier, byte>(i, 0))) : new ConcurrentDictionary<StepPackageIdentifier, byte>();
        }

        public IEnumerator<StepPackageIdentifier> GetEnumerator()
        {
            return identifiers.Keys.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)identifiers.Keys).GetEnumerator();
        }

        public bool Contains(StepPackageIdentifier identifier)
        {
            return identifiers.ContainsKey(identifier);
        }

        public bool TryAdd(StepPackageIdentifier identifier)
        {
            return identifiers.TryAdd(identifier, 0);
        }

        public void Reset()
        {
            identifiers.Clear();
        }
    }
}
