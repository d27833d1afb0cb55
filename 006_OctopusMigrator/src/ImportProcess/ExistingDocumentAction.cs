/*
 * Choices for a destination document with the same name: overwrite it or skip it.
 */
namespace Octopus.Migrator.ImportProcess
{
    public enum ExistingDocumentAction
    {
        Overwrite,
        Skip,
    }
}
