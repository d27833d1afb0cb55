/*
 * Declares an export operation that takes a target path string.
 */
namespace CalvaDor.Tasks.Backup
{
    public interface IExporter
    {
        void Export(string path);
    }
}
