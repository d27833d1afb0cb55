/*
 * Deletes the selected server instance and, unless told to skip, first de-registers its node from
 * the SQL database. Start resolves the instance name, runs the optional database clean-up, then
 * hands deletion to the instance manager. The clean-up holds a cluster-wide mutex while it deletes
 * the node row, and the node status row when that table exists. Errors from the SQL statements are
 * logged as warnings, so they do not block deletion.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Clustering;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Threading;
using CalvaDor.Configuration;
using Octopus.Shared;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Serilog;

namespace CalvaDor.Commands
{
    public class DeleteInstanceCommand : AbstractStandardCommand
    {
        /// <summary>
        /// Instance deletion goes through this manager; only the instance name is passed to it.
        /// </summary>
        readonly IApplicationInstanceManager instanceManager;
        /// <summary>
        /// The three Lazy dependencies are only resolved inside RemoveNodeFromDatabase, so with the
        /// skip flag set none of them is ever created.
        /// </summary>
        readonly Lazy<IServerNodeName> serverNodeNameConfiguration;
        readonly Lazy<ISqlConnectionStringProvider> sqlConnectionStringProvider;
        readonly Lazy<INonThrottledClusterWideMutex> clusterWideMutex;

        /// <summary>
        /// Defaults to false, so database clean-up runs unless the option is given.
        /// </summary>
        private bool skipRemoveFromDatabase;

        public DeleteInstanceCommand(IApplicationInstanceSelector instanceSelector,
            IApplicationInstanceManager instanceManager,
            ILogger logger,
            Lazy<IServerNodeName> serverNodeNameConfiguration,
            Lazy<ISqlConnectionStringProvider> sqlConnectionStringProvider,
            ILogFileOnlyLogger logFileOnlyLogger,
            Lazy<INonThrottledClusterWideMutex> clusterWideMutex)
            : base(instanceSelector, logger, logFileOnlyLogger)
        {
            this.instanceManager = instanceManager;
            this.serverNodeNameConfiguration = serverNodeNameConfiguration;
            this.sqlConnectionStringProvider = sqlConnectionStringProvider;
            this.clusterWideMutex = clusterWideMutex;
            // The option's callback sets the flag while arguments are parsed, before Start runs.
            Options.Add<bool>("skip-remove-from-database=", "If not set, attempts to remove this Server Node from the database before deleting the instance.", v => skipRemoveFromDatabase = v);
        }

        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            // The base Start runs first, because the instance selector must already identify the
            // current instance before its name is read below.
            await base.Start(commandRuntime, cancellationToken);

            // A missing instance name ends the command with a controlled failure before anything
            // is changed.
            var currentInstance = instanceSelector.Current.InstanceName ?? throw new ControlledFailureException("Instance was not specified.");

            // Removal from the database comes before DeleteInstance and is awaited, so the
            // instance still exists while its node rows are deleted.
            if (!skipRemoveFromDatabase)
                await RemoveNodeFromDatabase(currentInstance, cancellationToken);

            instanceManager.DeleteInstance(currentInstance);
        }

        /// <summary>
        /// Does nothing and logs nothing when either the connection string or the server node name
        /// is blank.
        /// </summary>
        private async Task RemoveNodeFromDatabase(string instanceName, CancellationToken cancellationToken)
        {
            //Use the ClusterWideMutex to prevent deleting races with the Database such as migrating
            using var _ = await clusterWideMutex.Value.Acquire(CommandLineClusterWideMutexName, cancellationToken);
            // These reads happen after the mutex is acquired and outside the try block, so an
            // exception here propagates to Start and DeleteInstance is not reached.
            var connectionString = sqlConnectionStringProvider.Value.GetConnectionString();
            var serverNodeName = serverNodeNameConfiguration.Value.ServerNodeName;
            if (string.IsNullOrWhiteSpace(connectionString) || string.IsNullOrWhiteSpace(serverNodeName))
                return;

            // Both deletes use named parameters, so the node name is passed as a value and never
            // spliced into the SQL text.
            var rawSqlQueryExecutor = new RawSqlQueryExecutor(connectionString);
            try
            {
                // The node record's Id is the raw server node name, whereas the status table is
                // keyed by the id built by CalvaDorNode.BuildId.
                var deleteNodeRecordCommand = "DELETE FROM [CalvaDorNode] WHERE [Id] = @serverName";
                rawSqlQueryExecutor.ExecuteNonQuery(deleteNodeRecordCommand, new Dictionary<string, object> { { "serverName", serverNodeName } });
                // The status table is only touched if it exists, so a database without it still
                // has its node row removed.
                if (rawSqlQueryExecutor.TableExists("CalvaDorNodeStatus"))
                {
                    var deleteNodeStateCommand = $"DELETE FROM [CalvaDorNodeStatus] WHERE [CalvaDorNodeId] = @calvaDorNodeId";
                    // A key of the same form as the status table's is built from the node name;
                    // the raw name would not match those rows.
                    rawSqlQueryExecutor.ExecuteNonQuery(deleteNodeStateCommand, new Dictionary<string, object> { { "calvaDorNodeId", CalvaDorNode.BuildId(serverNodeName) } });
                }

                // Logged only after every statement has run without throwing.
                Logger.Information("De-registered {InstanceName} from the database.", instanceName);
            }
            catch (Exception)
            {
                // The assumption here is that if we have got to the point where this instance is connected to a database
                // that we will have a valid connection for the ConnectionString and as such if we cannot open we will exit
                Logger.Warning("Could not open the database. Unable to remove the instance from the database.");
            }
        }
    }
}
