/*
 * Base for migrations: subclasses supply a priority and a body, and each migration is keyed by its
 * class name.
 */
using Raven.Client;

namespace CalvaDor.Storage.Initialization
{
    public abstract class Migration : IMigration
    {
        public abstract int Priority { get; }

        public string Key => GetType().Name;

        public abstract void Execute(IDocumentStore store);        
    }
}
