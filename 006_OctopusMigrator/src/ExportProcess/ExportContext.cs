/*
 * Holds a single export result, created with the context and never replaced afterwards.
 */
namespace Octopus.Migrator.ExportProcess
{
    public class ExportContext
    {
        public ExportContext()
        {
            Result = new ExportResult();
        }

        public ExportResult Result { get; private set; }

    }
}
