/*
 * Adds a nullable LTSLicenseHash column to Machine and fills it for each machine whose
 * CommunicationStyle is neither None nor Ftp. The value is whatever
 * MachineUsageCalculatorUtilities.CalculateLicenseHash derives from the machine's JSON. All hashes
 * are gathered first and written afterwards, with one UPDATE per machine.
 */
using System.Collections.Generic;
using System.Data;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0208AddLTSLicenseHashColumnToMachines : DbCommandExecutorUpgradeScript
    {
        readonly string AddLicenseHashColumnSql = "ALTER TABLE dbo.[Machine] ADD [LTSLicenseHash] nvarchar(max) NULL";
        readonly string SelectMachinesToUpdateSql = "SELECT [Id], [JSON] FROM dbo.[Machine] WHERE [CommunicationStyle] NOT IN ('None','Ftp')";
        readonly string UpdateLicenseHashSql = "UPDATE dbo.[Machine] SET [LTSLicenseHash] = @licenseHash Where [Id] = @id";

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            // The column must exist before the updates below can set it; machines outside the
            // select's filter keep NULL.
            commandExecutor.ExecuteNonQuery(AddLicenseHashColumnSql, null);

            var licenses = new Dictionary<string, string>();
            commandExecutor.ExecuteReader(SelectMachinesToUpdateSql, reader =>
            {
                var id = reader.GetString(0);
                var json = reader.GetString(1);
                var licenseHash = MachineUsageCalculatorUtilities.CalculateLicenseHash(json);

                // Updates start only after the reader has passed every row; a repeated Id would
                // make Dictionary.Add throw.
                licenses.Add(id, licenseHash);
            });

            foreach (var kvp in licenses)
            {
                commandExecutor.ExecuteNonQuery(UpdateLicenseHashSql, new Dictionary<string, object>{
                    {"id", kvp.Key},{"licenseHash", kvp.Value}});
            }
        }
    }
}
