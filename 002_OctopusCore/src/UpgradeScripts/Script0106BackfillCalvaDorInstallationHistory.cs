/*
 * Rebuilds installation history from the SchemaVersions log of applied upgrade scripts. Execute
 * reads every applied script except the "Script0000 - Fix wrong schema" entries and sorts them by
 * applied time. It splits them into consecutive six-hour windows, each starting at the earliest
 * script still unprocessed. For every window but the latest, it inserts one
 * CalvaDorInstallationHistory row. That row uses the window's last script: its version comes from
 * the scriptHistory lookup table, and its applied time becomes the installed time.
 */
using System.Data;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;
using DbUp.Engine.Output;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System;
using System.Linq;
using Octopus.CoreUtilities.Extensions;


namespace Octopus.Core.UpgradeScripts
{
    /// <summary>
    /// The scriptHistory table compares names case-insensitively, so a SchemaVersions name that
    /// differs only in letter case still finds its version.
    /// </summary>
    public class Script0106BackfillCalvaDorInstallationHistory : DbCommandUpgradeScript
    {
        // Yea, might not be a great idea to hardcode these but self-contained is pretty nice
        readonly Dictionary<string, string> scriptHistory = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Octopus.Core.UpgradeScripts.Script0002 - Views.sql", "3.0.0.833" },
            { "Octopus.Core.UpgradeScripts.Script0003 - Initial indexes.sql", "3.0.0.946" },
            { "Octopus.Core.UpgradeScripts.Script0005 - Key allocation.sql", "3.0.0.1082" },
            { "Octopus.Core.UpgradeScripts.Script0006 - Increase MaxLength of NuGetPackage PackageId.sql", "3.0.0.1759" },
            { "Octopus.Core.UpgradeScripts.Script0010 - Lengthen Ids in VariableSets.sql", "3.0.0.1891" },
            { "Octopus.Core.UpgradeScripts.Script0011 - Fix NuGet package procedure.sql", "3.0.0.1946" },
            { "Octopus.Core.UpgradeScripts.Script0012 - Increase ServerTask Description to Max.sql", "3.0.0.2032" },
            { "Octopus.Core.UpgradeScripts.Script0013 - Fix Release_WithDeploymentProcess view.sql", "3.0.7.2170" },
            { "Octopus.Core.UpgradeScripts.Script0014 - Drop ActivityLog.sql", "3.0.7.2201" },
            { "Octopus.Core.UpgradeScripts.Script0015 - Dashboard View.sql", "3.0.12.2337"},
            { "Octopus.Core.UpgradeScripts.Script0016 - Event join table.sql", "3.0.14.2398" },
            { "Octopus.Core.UpgradeScripts.Script0019 - Add IsInMaintenanceMode to CalvaDorNode.sql", "3.1.0-beta.1"},
            { "Octopus.Core.UpgradeScripts.Script0020 - Create mutex table.sql", "3.1.0-rc.1"},
            { "Octopus.Core.UpgradeScripts.Script0017 - Add DeploymentHistory table.sql", "3.1.0.2396" },
            { "Octopus.Core.UpgradeScripts.Script0018 - Add MaxConcurrentTask to CalvaDorNode.sql", "3.1.0.2439" },
            { "Octopus.Core.UpgradeScripts.Script0024 - Created Release_LatestByProjectChannel view.sql", "3.2.0-beta.1"},
            { "Octopus.Core.UpgradeScripts.Script0025 - Updated Release_WithDeploymentProcess view to include ChannelId.sql", "3.2.3"},
            { "Octopus.Core.UpgradeScripts.Script0027 - Dashboard do not show canceled tasks that didnt start.sql", "3.2.7"},
            { "Octopus.Core.UpgradeScripts.Script0028 - Lengthen VariableSetId references.sql", "3.2.14" },
            { "Octopus.Core.UpgradeScripts.Script0032 - Update Release_WithDeploymentProcess to include RelatedDocumentIds.sql", "3.2.16" },
            { "Octopus.Core.UpgradeScripts.Script0033 - MoveDeploymentStateToOctopusCoreNamespace.sql", "3.2.24" },
            { "Octopus.Core.UpgradeScripts.Script0034ConvertServerScriptSteps.cs", "3.3.0" },
            { "Octopus.Core.UpgradeScripts.Script0036- FixCasingOfUseChecksum.sql", "3.3.3" },
            { "Octopus.Core.UpgradeScripts.Script0037 - Remove RunOnServer from ScriptTemplates.sql", "3.3.4" },
            { "Octopus.Core.UpgradeScripts.Script0039 - Remove script step properties that do not apply to the script source.cs", "3.3.7" },
            { "Octopus.Core.UpgradeScripts.Script0040 - Remove template script step properties that do not apply to the script source.cs", "3.3.10" },
            { "Octopus.Core.UpgradeScripts.Script0041FixOrDeleteChannelReferencesForVariablesAndReleaseCreationOptions.cs", "3.3.11" },
            { "Octopus.Core.UpgradeScripts.Script0042 - Dashboard view potential slowness fix.sql", "3.3.13" },
            { "Octopus.Core.UpgradeScripts.Script0043 - Index in EventRelatedDocument.sql", "3.3.18" },
            { "Octopus.Core.UpgradeScripts.Script0044 - FixMutexIdLength.sql", "3.3.19" },
            { "Octopus.Core.UpgradeScripts.Script0045 - MoveDeploymentChannelIdToColumn.sql", "3.3.21" },
            { "Octopus.Core.UpgradeScripts.Script0046 - MoveDeploymentChannelIdToColumnRedux.sql", "3.3.22" },
            { "Octopus.Core.UpgradeScripts.Script0040 - Add MachinePolicy id to IdsInUse.sql", "3.4.0-alpha.1" },
            { "Octopus.Core.UpgradeScripts.Script0046 - Add ProjectTrigger tables.sql", "3.4.0-alpha.2" },
            { "Octopus.Core.UpgradeScripts.Script0053 - Update Triggers.sql", "3.4.0-beta.1" },
            { "Octopus.Core.UpgradeScripts.Script0057 - UpdateProjectTriggerTypeEnum.sql", "3.4.0-beta.2" },
            { "Octopus.Core.UpgradeScripts.Script0062 - Rename NuGetPackageId variables to PackageId.sql", "3.4.0" },
            { "Octopus.Core.UpgradeScripts.Script0064 - Ensure project roles have TenantView permissions.cs", "3.4.1" },
            { "Octopus.Core.UpgradeScripts.Script0066 - Delete tenant connections for missing environments.cs", "3.4.5" },
            { "Octopus.Core.UpgradeScripts.Script0068 - Remove Triggers.sql", "3.4.10" },
            { "Octopus.Core.UpgradeScripts.Script0070 - Ensure release creation strategy has appropriate channel.cs", "3.4.12" },
            { "Octopus.Core.UpgradeScripts.Script0071 - Fix Interuptions.sql", "3.5.0-rc.1" },
            { "Octopus.Core.UpgradeScripts.Script0072 - Alter EventSourceDeployments.sql", "3.5.1" },
            { "Octopus.Core.UpgradeScripts.Script0073 - Fix Interuptions Redux.sql", "3.5.5" },
            { "Octopus.Core.UpgradeScripts.Script0075 - Add ProjectGroupIds to Team.sql", "3.6.1" },
            { "Octopus.Core.UpgradeScripts.Script0076EmailSubscriptionServerTimezone.cs", "3.7.9" },
            { "Octopus.Core.UpgradeScripts.Script0077 - EventOccurredIndex.sql", "3.7.11" },
            { "Octopus.Core.UpgradeScripts.Script0078 - AlterEventSourceDeployments.sql", "3.8.0" },
            { "Octopus.Core.UpgradeScripts.Script0080 - AlterEventSourceDeployments_take2.sql", "3.9.0"},
            { "Octopus.Core.UpgradeScripts.Script0081SetMissingStepTemplateId.cs", "3.10.1"},
            { "Octopus.Core.UpgradeScripts.Script0082EnabledDockerFeature.cs", "3.11.2"},
            { "Octopus.Core.UpgradeScripts.Script0083SetMissingStepTemplateIdWhenIdIsNull.cs", "3.11.8"},
            { "Octopus.Core.UpgradeScripts.Script0086 - ReAddMultitenancyDashboard.sql", "3.12.2"},
            { "Octopus.Core.UpgradeScripts.Script0088 - IncreaseCertificatePKLength.sql", "3.14.1"},
            { "Octopus.Core.UpgradeScripts.Script0090 - CleanUpInvalidRelatedDocumentIdValues.sql", "3.15.0"},
            { "Octopus.Core.UpgradeScripts.Script0091 - Move ServerTask.ServerNode to ServerTask.ServerNodeId.sql", "3.16.0"},
            { "Octopus.Core.UpgradeScripts.Script0096 - Fix missing s in ServerTask.ServerNodeId.sql", "3.17.9"},
            { "Octopus.Core.UpgradeScripts.Script0101 - Update EventSourceDeployments.sql", "4.0.0"},
            { "Octopus.Core.UpgradeScripts.Script0102 - Remove MachineHealthChanged Triggers and Subscriptions.cs", "4.1.0"},
            { "Octopus.Core.UpgradeScripts.Script0103 - CleanUpOrphanedTenantedDeployments.sql", "4.1.1"}
        };

        /// <summary>
        /// Rows are inserted one per window in time order, and ids are numbered from 1 in that same
        /// order.
        /// </summary>
        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            // The ordering by Applied is required, because the windowing below takes a prefix of
            // the list and assumes later entries never come before earlier ones.
            var historicalSchemaVersions = commandFactory
                .Execute("SELECT ScriptName, Applied FROM SchemaVersions")
                .Select(e => new { ScriptName = (string)e[0], Applied = (DateTime)e[1] })
                .Where(s => !s.ScriptName.Contains("Script0000 - Fix wrong schema"))
                .OrderBy(s => s.Applied)
                .ToList();

            // The counter advances only when a row is inserted, so ids run Backfill-1, Backfill-2
            // and so on with no gaps.
            var iteration = 0;
            while (historicalSchemaVersions.Any())
            {
                // The window is anchored on the oldest remaining script, not on fixed clock
                // boundaries. For example, scripts applied at 10:00, 12:00, 17:00 and 20:00 give a
                // first window ending at 16:00. The next window starts at 17:00 and ends at 23:00.
                var window = historicalSchemaVersions.First().Applied.AddHours(6);
                // The first element always satisfies the condition, so each pass takes at least
                // one item and the loop always ends. Because the list is sorted, TakeWhile stops
                // at the first script past the window end and returns exactly the items at the
                // front.
                var windowItems = historicalSchemaVersions.TakeWhile(s => s.Applied <= window).ToArray();

                foreach (var windowItem in windowItems)
                {
                    // Anonymous types compare by property values, so Remove finds each taken item
                    // by its name and time. It removes the first match, so the items taken from
                    // the front come off the front again, even when two entries are identical.
                    historicalSchemaVersions.Remove(windowItem);
                }

                // The check comes after the removal and before the insert, so the most recent
                // window never produces a row. With three windows A, B and C, only A and B are
                // recorded.
                if (!historicalSchemaVersions.Any()) // We are out of things to do
                {
                    break;
                }

                // The last script applied in the window stands for the whole window, both for the
                // version lookup and for the installed time.
                var item = windowItems.Last();
                // Names missing from scriptHistory leave version null, which is written as a
                // database NULL below.
                scriptHistory.TryGetValue(item.ScriptName, out var version);

                iteration++;
                // The JSON column is always written as an empty object.
                commandFactory.ExecuteNonQuery(
                    "INSERT INTO [dbo].[CalvaDorInstallationHistory] (Id, Version, Installed, [JSON]) VALUES (@id, @version, @installed, '{}')",
                    new SqlParameter("@id", $"CalvaDorInstallationHistories-Backfill-{iteration}"),
                    new SqlParameter("@version", (object?)version ?? DBNull.Value),
                    new SqlParameter("@installed", item.Applied)
                );
            }
        }
    }
}
