/*
 * Maps installation history records, with IDs prefixed CalvaDorInstallationHistories and columns
 * Node, Installed and Version, and turns off the audit filter for this document type.
 */
using Nevermore.Mapping;
using NuGet.Versioning;
using Octopus.Core.RelationalStorage;
using System.Data;

namespace Octopus.Core.Model.Installation
{
    [DocumentTypeAuditFilter(Enabled = false)]
    public class CalvaDorInstallationHistoryMap : DocumentMap<CalvaDorInstallationHistory>
    {
        public CalvaDorInstallationHistoryMap()
        {
            IdPrefix = "CalvaDorInstallationHistories";

            Column(m => m.Node);
            Column(m => m.Installed) ;
            Column<NuGetVersion>(m => m.Version, map =>
            {
                // NuGetVersionReaderWriter wraps the default reader/writer so the version is
                // stored as a string of up to 200 characters.
                map.ReaderWriter = new NuGetVersionReaderWriter(map.ReaderWriter);
                map.DbType = DbType.String;
                map.MaxLength = 200;
            });
        }
    }
}
