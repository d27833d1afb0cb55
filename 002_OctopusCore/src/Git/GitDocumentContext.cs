/*
 * An immutable record that pairs a document identifier with its Git persistence settings.
 */
using Octopus.Core.Model.Projects;
using Octopus.TinyTypes;

namespace Octopus.Core.Git
{
    public record GitDocumentContext(TinyType<string> Id, GitPersistenceSettings PersistenceSettings);
}
