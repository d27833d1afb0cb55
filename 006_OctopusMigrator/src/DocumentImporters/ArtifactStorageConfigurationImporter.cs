/*
 * Declares an empty importer class with no members and no base type.
 */
namespace Octopus.Migrator.DocumentImporters
{
    public class ArtifactStorageConfigurationImporter
    {
    }
}
