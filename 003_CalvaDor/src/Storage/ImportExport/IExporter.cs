/*
 * Contract for an asynchronous export to a path, returning a Task to await.
 */
using System.Threading.Tasks;

namespace CalvaDor.Storage.ImportExport
{
    public interface IExporter
    {
        Task Export(string path);
    }
}
