/*
 * A controlled failure whose message is "Missing dependency " followed by the given name, which is
 * also kept in Dependency.
 */
using Octopus.Shared;

namespace Octopus.Migrator.ImportProcess
{
    public class MissingDependencyException : ControlledFailureException
    {
        public string Dependency { get; set; }

        public MissingDependencyException(string dependency)
            : base("Missing dependency " + dependency)
        {
            Dependency = dependency;
        }
    }
}
