/*
 * Contract for an asynchronous import from a backup path, plus a key check against that backup.
 */
using System.Threading.Tasks;

namespace CalvaDor.Storage.ImportExport
{
    public interface IImporter
    {
        Task Import(string backupPath);
        bool VerifyKey(string backupPath, byte[] key);
    }
}
