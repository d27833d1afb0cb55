/*
 * Contract for a disposable importer that reads a backup file, given an optional port, a suffix
 * and an optional certificate, and returns an int.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace CalvaDor.Legacy
{
    public interface ILegacyOctopusImporter : IDisposable
    {
        int ImportFromBackup(string ravenDbBackupFilePath, int? tentaclePort, string upnSuffix, X509Certificate2 deploymentManagerCertificate = null);
    }
}
