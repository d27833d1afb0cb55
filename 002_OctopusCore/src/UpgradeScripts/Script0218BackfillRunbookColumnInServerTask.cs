/*
 * Copies RunbookId from each RunbookRun row onto the ServerTask whose Id equals that run's TaskId.
 * All runs are read into a list first. One logged UPDATE is then issued per run.
 */
using System.Collections.Generic;
using System.Linq;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0218BackfillRunbookColumnInServerTask : DbCommandExecutorUpgradeScript
    {
        const string SelectRunbookRuns = "SELECT TaskId, RunbookId from [dbo].[RunbookRun]";
        const string UpdateServerTaskSql = "UPDATE [dbo].[ServerTask] SET [RunbookId] = @runbookId WHERE [Id] = @taskId";
        
        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            // ToList completes the read before the first update.
            var runbookRuns = commandExecutor.Stream(SelectRunbookRuns, 
                    record => new
                    {
                        taskId = (string)record["TaskId"],
                        runbookId = (string)record["RunbookId"],
                    })
                .ToList();

            // No filter applies: every run is written, and a run whose TaskId matches no
            // ServerTask updates zero rows.
            foreach (var runbookRun in runbookRuns)
            {
                    log.LogInformation($"Back-filling RunbookId '{runbookRun.runbookId}' for ServerTask with Id '{runbookRun.taskId}'.");
                    
                    commandExecutor.ExecuteNonQuery(UpdateServerTaskSql, new Dictionary<string, object> 
                        { { "taskId", runbookRun.taskId }, {"runbookId", runbookRun.runbookId} });
            }
        }
    }
}
