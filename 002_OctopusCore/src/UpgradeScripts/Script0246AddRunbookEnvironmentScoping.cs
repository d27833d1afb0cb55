using System;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;

namespace Octopus.Core.UpgradeScripts
{
    /// <summary>
    /// Sets all runbooks to the value of All for EnvironmentScope, so that they will continue to be available for all environments
    /// </summary>
    public class Script0246AddRunbookEnvironmentScoping : DbCommandExecutorUpgradeScript
    {
        /// <summary>
        /// Every runbook is set to the All scope with an empty Environments list, so existing
        /// runbooks stay usable in every environment.
        /// </summary>
        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            var guid = Guid.NewGuid().ToString("N");
            // Json_MODIFY with a plain string value can only write a JSON string, so an empty
            // array is written in two further steps.
            commandExecutor.ExecuteNonQuery(@"Update [dbo].[Runbook] SET JSON = Json_MODIFY(JSON, '$.EnvironmentScope', 'All')");
            // A random marker is written first so that the following REPLACE touches only this
            // value and no other text in the document.
            commandExecutor.ExecuteNonQuery("Update [dbo].[Runbook] SET JSON = Json_MODIFY(JSON, '$.Environments', '" + guid + "')");
            // Replaces the quoted marker, quotes included, with [] so that Environments becomes an
            // empty JSON array.
            commandExecutor.ExecuteNonQuery($"Update [dbo].[Runbook] SET JSON = REPLACE(JSON, '\"{guid}\"', '[]')");
        }
    }
}
