/*
 * A controlled failure that keeps an Identity, with a message ending in that identity's string
 * form.
 */
using Octopus.Shared;

namespace Octopus.Migrator.ImportProcess
{
    public class MissingDestinationException : ControlledFailureException
    {
        public Identity Identity { get; set; }

        public MissingDestinationException(Identity identity) : base("Missing destination on " + identity)
        {
            Identity = identity;
        }
    }
}
