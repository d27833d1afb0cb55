/*
 * Imports project groups entirely through the convention-based importer's default keying and
 * conversion.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Validation;

namespace Octopus.Migrator.DocumentImporters
{
    public class ProjectGroupImporter : ConventionBasedImporter<ProjectGroup, ProjectGroupValidator>
    {
    }
}
