/*
 * Holds the part URIs, item types and check text that locate and verify each piece of a backup
 * package; Importer looks up parts by these paths and compares the decrypted key-check file with
 * CheckMessage.
 */
using System.Runtime.CompilerServices;
using Raven.Abstractions.Smuggler;

namespace CalvaDor.Storage.ImportExport
{
    class ImportExportConstants
    {
        public const string SmugglerFilePartUri = "/smuggler.json";
        public const ItemType BackedUpItemTypes =  ItemType.Documents | ItemType.Attachments;
        public const string LogsManifestFilePartUri = "/activitylogs.txt";
        public const string CombinedLogsFilePartUri = "/activitylogs_complete.xml";
        public const string CheckFileUri = "/masterkeycheck.txt";
        public const string CalvaDorConfigFileUri = "/CalvaDor.config";
        public const string CheckMessage = "Works on my machine";
        public const string LogFilePartUriPrefix = "/activitylog";
    }
}
