/*
 * Calls the GetNextKeyBlock stored procedure once, with collectionName "Feed" and blockSize
 * "1000". The call runs on a single command from the supplied factory, which is disposed when it
 * returns.
 */
using System;
using System.Data;
using DbUp.Engine.Output;
using Microsoft.Data.SqlClient;
using Octopus.Core.Initialization;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0197PreSeedFeedKeyAllocationTable : DbCommandUpgradeScript
    { 
        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
                        
            using (var command = commandFactory())
            {
                              
                command.CommandText = "GetNextKeyBlock";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("collectionName", "Feed"));
                command.Parameters.Add(new SqlParameter("blockSize", "1000"));

                // ExecuteNonQuery discards any rows the procedure returns.
                command.ExecuteNonQuery();
            }
        }
    }
}
