/*
 * Declares an import operation that takes a backup path string.
 */
namespace CalvaDor.Tasks.Backup
{
    public interface IImporter
    {
        void Import(string backupPath);
    }
}
