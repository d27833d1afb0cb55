/*
 * Checks before a database upgrade that the connected SQL Server meets the supported version
 * requirement, and reports the outcome as a message. Azure SQL passes without a version check;
 * otherwise an unknown or unsupported version fails the check. Any exception becomes a failure
 * whose message carries the printed exception, so callers get false rather than a throw.
 */
using System;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Links;
using Serilog;

namespace Octopus.Core.Initialization
{
    public class SqlSeverVersionCompatibilityDatabaseUpgradePreCondition : IDatabaseUpgradePreCondition
    {
        readonly SqlServerManager sqlServerManager;

        public SqlSeverVersionCompatibilityDatabaseUpgradePreCondition(ISqlConnectionStringProvider sqlConnectionStringProvider, ILogger logger)
        {
            // The manager is built here from the connection string provider and logger rather than
            // injected.
            sqlServerManager = new(sqlConnectionStringProvider, logger);
        }

        /// <summary>
        /// The isUpgradeRequired flag is not read, so the check runs on every call.
        /// </summary>
        public bool TryEnsurePreConditionIsSatisfied(bool isUpgradeRequired, out string? message)
        {
            try
            {
                if (sqlServerManager.IsAzureSql())
                {
                    return Success(out message);
                }

                var sqlServerVersionFound = sqlServerManager.TryGetSqlServerVersion(out var sqlServerVersion);

                if (!sqlServerVersionFound)
                {
                    message = "The version of your SQL Server could not be determined and we cannot continue safely.";
                    return false;
                }

                // The null-forgiving operator relies on the version being set whenever
                // TryGetSqlServerVersion returned true above.
                if (SqlServerManager.IsSqlServerVersionSupported(sqlServerVersion!))
                {
                    return Success(out message);
                }

                message = $"The version ({sqlServerVersion}) of your SQL Server doesn't satisfy CalvaDor installation " +
                          $"requirements. CalvaDor would not start if we allowed the upgrade to continue. Please upgrade your SQL Server to one of the supported versions listed here: {OctoLink.Create("SQLServerRequirements")}.";

                return false;
            }
            catch (Exception ex)
            {
                message =
                    "While testing that your SQL Server would satisfy CalvaDor installation requirements after upgrading, we encountered an error and cannot continue safely. Here is a summary of the error: " +
                    ex.PrettyPrint(true);
            }

            return false;
        }

        /// <summary>
        /// Both passing paths use this helper, so they report the same message.
        /// </summary>
        private bool Success(out string message)
        {
            message = "The version of your SQL Server satisfies CalvaDor installation requirements.";
            return true;
        }
    }
}
