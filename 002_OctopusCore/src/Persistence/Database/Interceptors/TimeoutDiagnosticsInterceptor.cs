/*
 * Watches every EF Core command and, if one is still running once 90% of its timeout has passed,
 * opens a second SQL Server connection and logs what may be slowing it: which sessions block it,
 * every lock on the server and its query plan. Each executing hook calls CommandStarting, which
 * stores a CancellationTokenSource under the command id and starts a background task that waits on
 * that token. Each executed, canceled or failed hook calls CommandEnding or CommandEndingAsync,
 * which removes and cancels that source so the wait ends early and nothing is logged. The
 * dictionary of sources is the only shared state and is always accessed under a lock on itself.
 * Whichever side removes an entry first disposes its source.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Octopus.Core.RelationalStorage;
using Serilog;
using Serilog.Context;

namespace Octopus.Core.Persistence.Database.Interceptors;

public class TimeoutDiagnosticsInterceptor : DbCommandInterceptor
{
    /// <summary>
    /// Scoped with ForContext in the constructor, so every entry carries this class as its source
    /// context.
    /// </summary>
    readonly ILogger logger;
    /// <summary>
    /// Used to open a separate diagnostics connection, because the connection running the slow
    /// command is busy until it finishes.
    /// </summary>
    readonly string connectionString;
    /// <summary>
    /// Looked up by a blocking session id, so the log can show what an in-process DbContext on that
    /// session had been doing.
    /// </summary>
    readonly DbContextTracker dbContextTracker;
    /// <summary>
    /// Maps an EF command id to the source that cancels its pending diagnostics. The ending hooks
    /// and the background task run on different threads, so every read or write takes a lock on
    /// this dictionary.
    /// </summary>
    readonly Dictionary<Guid, CancellationTokenSource> commandCancellationTokenSources;

    public TimeoutDiagnosticsInterceptor(ILogger logger, string connectionString, DbContextTracker dbContextTracker)
    {
        this.logger = logger.ForContext<TimeoutDiagnosticsInterceptor>();
        this.connectionString = connectionString;
        this.dbContextTracker = dbContextTracker;
        commandCancellationTokenSources = new Dictionary<Guid, CancellationTokenSource>();
    }

    /// <summary>
    /// spid is null when the command's connection isn't a SqlConnection. In that case only the lock
    /// dump can run. Dictionary.Add throws if the same command id is already registered.
    /// </summary>
    void CommandStarting(Guid commandId, string commandText, int commandTimeout, int? spid)
    {
        var cts = new CancellationTokenSource();

        lock (commandCancellationTokenSources)
        {
            commandCancellationTokenSources.Add(commandId, cts);
        }

        // The token is also passed to Task.Run. If the command ends before the task is scheduled,
        // the delegate never runs and the ending hook has already removed the entry.
        var cancellationToken = cts.Token;

        // Fire-and-forget task so that we can await in non-async methods (e.g. that are called by EF sync code)
        _ = Task.Run(async () =>
        {
            await LogDiagnosticsWhenNearTimeout(cancellationToken);

            async Task LogDiagnosticsWhenNearTimeout(CancellationToken cancellationToken)
            {
                // Each property is pushed for the whole diagnostics run, so every entry from one
                // near-timeout event shares one CorrelationId and can be grouped. The usings pop
                // the properties when the method exits.
                using var correlationId = LogContext.PushProperty("CorrelationId", Guid.NewGuid().ToString());
                using var _1 = LogContext.PushProperty("CommandText", commandText);
                using var _3 = LogContext.PushProperty("CommandTimeout", commandTimeout);
                using var _4 = LogContext.PushProperty("Spid", spid);

                try
                {
                    // For example, a 30 second timeout gives a 27 second delay. A timeout of 0
                    // gives a zero delay, so diagnostics start at once. If the command ends first,
                    // the token is cancelled and Task.Delay throws OperationCanceledException,
                    // which the first catch swallows.
                    await Task.Delay(TimeSpan.FromSeconds(commandTimeout * 0.9), cancellationToken);

                    logger.Information("The following SQL command (executed by connection with SPID {Spid}) is close to timing out, attempting to gather some statistics to help determine why:\n{CommandText}",
                        spid, commandText);

                    await using (var connection = new SqlConnection(connectionString))
                    {
                        await connection.OpenAsync(cancellationToken);

                        // The named read-committed transaction is never committed, so disposing it
                        // rolls it back. The diagnostic reads leave nothing behind.
                        await using (var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted, nameof(TimeoutDiagnosticsInterceptor)))
                        {
                            // Finding blockers and finding the plan both need the session id of
                            // the slow command. The lock dump covers the whole server, so it runs
                            // either way.
                            if (spid != null)
                            {
                                await LogBlockedByDiagnostics(transaction, spid.Value, cancellationToken);
                            }

                            await LogCurrentLocks(transaction, cancellationToken);

                            if (spid != null)
                            {
                                await LogQueryPlan(transaction, spid.Value, cancellationToken);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Nothing awaits this fire-and-forget task, so any other failure is logged
                    // here and not rethrown.
                    logger.Error(ex, "An error occurred in " + nameof(TimeoutDiagnosticsInterceptor) + "." + nameof(LogDiagnosticsWhenNearTimeout));
                }
                finally
                {
                    // Removes the entry only if no ending hook has already done so. Remove returns
                    // false when the entry is gone, so a source is never disposed twice.
                    lock (commandCancellationTokenSources)
                    {
                        if (commandCancellationTokenSources.Remove(commandId, out var cancellationTokenSource))
                            cancellationTokenSource.Dispose();
                    }
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Reads blocking_session_id from the slow command's current request and joins it to the
    /// session list. The input buffer shows the blocker's most recent statement.
    /// </summary>
    async Task LogBlockedByDiagnostics(SqlTransaction transaction, int spid, CancellationToken cancellationToken)
    {
        var blocked = await transaction.RunQuery(
            """
            SELECT blocked_by = s.session_id, last_sql = ib.event_info
            FROM sys.dm_exec_sessions s
            LEFT OUTER JOIN sys.dm_exec_requests r on r.session_id = s.session_id
            OUTER APPLY sys.dm_exec_input_buffer(s.session_id, NULL) AS ib
            WHERE s.session_id in (
                SELECT blocking_session_id FROM sys.dm_exec_requests WHERE session_id = @spid)
            """,
            new Dictionary<string, object?>
            {
                ["spid"] = spid
            },
            cancellationToken
        );

        // No rows means the request reported no blocker, or had already left sys.dm_exec_requests
        // by the time this ran.
        if (blocked.Length == 0)
        {
            logger.Information(
                "Unable to identify any other session blocking this command. There is a possibility this query is not blocked by anything, and is just slow"
            );
        }
        else
        {
            foreach (var item in blocked)
            {
                // session_id is a smallint in SQL Server, so the boxed value is unboxed as short.
                // The cast throws on any other type.
                var blockedBySpid = (short)item["blocked_by"]!;
                // event_info comes through OUTER APPLY, so it can be null when no input buffer is
                // available. That case uses the shorter message below.
                var lastSql = item["last_sql"] as string;
                if (string.IsNullOrEmpty(lastSql))
                {
                    logger.Information(
                        "This command (SPID {Spid}) appears to be blocked by SPID {BlockedBySpid}",
                        spid,
                        blockedBySpid
                    );
                }
                else
                {
                    logger.Information(
                        "This command (SPID {Spid}) appears to be blocked by SPID {BlockedBySpid}. The input buffer for the blocking SPID contains the following, which may be the last command executed by the blocking connection (not necessarily the command that acquired the lock):\n{LastSql}",
                        spid,
                        blockedBySpid,
                        lastSql
                    );
                }

                // Only log messages the tracker holds for this exact session id are printed. A
                // null or empty result gets the "not from EF" message.
                var dbContextLogs = dbContextTracker.TryGetLogMessagesByServerProcessId(blockedBySpid);
                if (dbContextLogs != null && dbContextLogs.Length > 0)
                {
                    logger.Information(
                        "A DbContext was found in the DbContextTracker that matches the blocking SPID, {BlockedBySpid}. The logs for this DbContext are:\n{DbContextLogs}",
                        blockedBySpid,
                        string.Join("\n---\n", dbContextLogs)
                    );
                }
                else
                {
                    logger.Information(
                        "No DbContext was found in the DbContextTracker that matches the blocking SPID, {BlockedBySpid}. Perhaps the blocker is not from EF, or is from another process",
                        blockedBySpid
                    );
                }
            }
        }
    }

    /// <summary>
    /// Lists the locks in sys.dm_tran_locks with the requesting session's current SQL text and the
    /// object or partition each lock is on. The WHERE clause leaves out this diagnostic session's
    /// own locks.
    /// </summary>
    async Task LogCurrentLocks(SqlTransaction transaction, CancellationToken cancellationToken)
    {
        var locks = await transaction.RunQuery(
            """
            select
                l.request_mode,
                l.request_status,
                l.resource_type,
                o.name,
                o.type_desc,
                p.partition_id,
                p.rows,
                (select text from sys.dm_exec_sql_text(e.sql_handle)) as query
            from sys.dm_tran_locks l
            left outer join sys.dm_exec_requests e
                on l.request_session_id = e.session_id
            left outer join sys.partitions p
                on p.hobt_id = l.resource_associated_entity_id
            left outer join sys.objects as o
                on o.object_id = l.resource_associated_entity_id
            where e.session_id != @@SPID -- This diagnostic query itself will acquire locks. Exclude those as they're not helpful
            """,
            null,
            cancellationToken
        );

        // One text block collects every lock, with one blank-line-separated section per row, so
        // the whole dump goes into a single log entry.
        var lockDump = new StringBuilder();
        foreach (var row in locks)
        {
            // Helper for cleaner format strings
            void AppendString(string key, bool newLine = false)
            {
                // Only string values are written. Nulls and values of any other type leave out
                // that key line altogether, so sections can differ in length.
                if (row[key] is not string val)
                    return;

                lockDump.Append(key);
                if (newLine)
                    lockDump.AppendLine(":").AppendLine(val);
                else
                    lockDump.Append(": ").AppendLine(val);
            }

            AppendString("request_mode");
            AppendString("request_status");
            AppendString("resource_type");
            AppendString("name");
            AppendString("type_desc");
            AppendString("partition_id");
            AppendString("rows");
            // SQL text can run to many lines, so it starts on a new line after its key and isn't
            // placed inline.
            AppendString("query", true);
            lockDump.AppendLine();
        }

        logger.Information("A full dump of the locks held by SQL Server:\n{LockDump}", lockDump.ToString());
    }

    /// <summary>
    /// Reads the XML showplan for whatever request the session is running now. Only the first row
    /// is used.
    /// </summary>
    async Task LogQueryPlan(SqlTransaction transaction, int spid, CancellationToken cancellationToken)
    {
        var queryPlanRows = await transaction.RunQuery(
            """
            SELECT query_plan
            FROM sys.dm_exec_requests r
            CROSS APPLY sys.dm_exec_query_plan(r.plan_handle)
            WHERE session_id = @spid
            """,
            new Dictionary<string, object?>
            {
                ["spid"] = spid
            },
            cancellationToken
        );

        // No row, or a non-string plan, means the request had already finished or had no cached
        // plan. That case logs a warning.
        if (queryPlanRows.FirstOrDefault()?.GetValueOrDefault("query_plan") is string plan)
        {
            var doc = XDocument.Parse(plan);

            // Parameter values may contain sensitive info, so we scrub them
            var planColumnsToRemove = doc.Descendants()
                .Where(x => x.Attribute("ParameterCompiledValue") != null || x.Attribute("ParameterRuntimeValue") != null);
            foreach (var element in planColumnsToRemove)
            {
                // Setting an attribute to null removes it. This strips parameter values from every
                // element that had either attribute.
                element.SetAttributeValue("ParameterCompiledValue", null);
                element.SetAttributeValue("ParameterRuntimeValue", null);
            }

            // DisableFormatting keeps the plan on one line, so the log entry is no longer than the
            // XML itself.
            logger.Information(
                "The query plan for the command about to time out is:\n{QueryPlanXml}",
                doc.ToString(SaveOptions.DisableFormatting)
            );
        }
        else
        {
            logger.Warning("Failed to get the query plan for the command about to time out");
        }
    }

    /// <summary>
    /// Cancelling stops the pending delay. If diagnostics are already running, it also cancels
    /// their in-flight queries. Nothing happens if the background task already removed the entry.
    /// </summary>
    void CommandEnding(Guid commandId)
    {
        CancellationTokenSource? cts;
        lock (commandCancellationTokenSources)
        {
            commandCancellationTokenSources.Remove(commandId, out cts);
        }

        if (cts != null)
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    /// <summary>
    /// Same as CommandEnding, but awaits CancelAsync so the async hooks don't run cancellation
    /// callbacks inline.
    /// </summary>
    async Task CommandEndingAsync(Guid commandId)
    {
        CancellationTokenSource? cts;
        lock (commandCancellationTokenSources)
        {
            commandCancellationTokenSources.Remove(commandId, out cts);
        }

        if (cts != null)
        {
            await cts.CancelAsync();
            cts.Dispose();
        }
    }

    #region Starting hooks

    /// <summary>
    /// Every executing hook, sync or async, registers the command before handing off to the base
    /// class. The session id is read from SqlConnection.ServerProcessId when the connection is one,
    /// and is null otherwise.
    /// </summary>
    public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result)
    {
        CommandStarting(eventData.CommandId, command.CommandText, command.CommandTimeout, (eventData.Connection as SqlConnection)?.ServerProcessId);
        return base.ReaderExecuting(command, eventData, result);
    }

    public override InterceptionResult<object> ScalarExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<object> result)
    {
        CommandStarting(eventData.CommandId, command.CommandText, command.CommandTimeout, (eventData.Connection as SqlConnection)?.ServerProcessId);
        return base.ScalarExecuting(command, eventData, result);
    }

    public override InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<int> result)
    {
        CommandStarting(eventData.CommandId, command.CommandText, command.CommandTimeout, (eventData.Connection as SqlConnection)?.ServerProcessId);
        return base.NonQueryExecuting(command, eventData, result);
    }

    public override async ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
    {
        CommandStarting(eventData.CommandId, command.CommandText, command.CommandTimeout, (eventData.Connection as SqlConnection)?.ServerProcessId);
        return await base.ReaderExecutingAsync(command, eventData, result, cancellationToken);
    }

    public override async ValueTask<InterceptionResult<object>> ScalarExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<object> result, CancellationToken cancellationToken = default)
    {
        CommandStarting(eventData.CommandId, command.CommandText, command.CommandTimeout, (eventData.Connection as SqlConnection)?.ServerProcessId);
        return await base.ScalarExecutingAsync(command, eventData, result, cancellationToken);
    }

    public override async ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        CommandStarting(eventData.CommandId, command.CommandText, command.CommandTimeout, (eventData.Connection as SqlConnection)?.ServerProcessId);
        return await base.NonQueryExecutingAsync(command, eventData, result, cancellationToken);
    }

    #endregion

    #region Ending Hooks

    /// <summary>
    /// A command that completes cancels its timer here, so diagnostics run only for commands still
    /// executing near their timeout.
    /// </summary>
    public override DbDataReader ReaderExecuted(DbCommand command, CommandExecutedEventData eventData, DbDataReader result)
    {
        CommandEnding(eventData.CommandId);
        return base.ReaderExecuted(command, eventData, result);
    }

    public override object? ScalarExecuted(DbCommand command, CommandExecutedEventData eventData, object? result)
    {
        CommandEnding(eventData.CommandId);
        return base.ScalarExecuted(command, eventData, result);
    }

    public override int NonQueryExecuted(DbCommand command, CommandExecutedEventData eventData, int result)
    {
        CommandEnding(eventData.CommandId);
        return base.NonQueryExecuted(command, eventData, result);
    }

    public override async ValueTask<DbDataReader> ReaderExecutedAsync(DbCommand command, CommandExecutedEventData eventData, DbDataReader result, CancellationToken cancellationToken = default)
    {
        await CommandEndingAsync(eventData.CommandId);
        return await base.ReaderExecutedAsync(command, eventData, result, cancellationToken);
    }

    public override async ValueTask<object?> ScalarExecutedAsync(DbCommand command, CommandExecutedEventData eventData, object? result, CancellationToken cancellationToken = default)
    {
        await CommandEndingAsync(eventData.CommandId);
        return await base.ScalarExecutedAsync(command, eventData, result, cancellationToken);
    }

    public override async ValueTask<int> NonQueryExecutedAsync(DbCommand command, CommandExecutedEventData eventData, int result, CancellationToken cancellationToken = default)
    {
        await CommandEndingAsync(eventData.CommandId);
        return await base.NonQueryExecutedAsync(command, eventData, result, cancellationToken);
    }

    #endregion

    #region Cancellation / Failure Hooks

    /// <summary>
    /// A command that is cancelled or fails also releases its entry. Without these hooks, its timer
    /// would run on and log diagnostics for a command that had already stopped.
    /// </summary>
    public override void CommandCanceled(DbCommand command, CommandEndEventData eventData)
    {
        CommandEnding(eventData.CommandId);

        base.CommandCanceled(command, eventData);
    }

    public override async Task CommandCanceledAsync(DbCommand command, CommandEndEventData eventData, CancellationToken cancellationToken = default)
    {
        await CommandEndingAsync(eventData.CommandId);

        await base.CommandCanceledAsync(command, eventData, cancellationToken);
    }

    public override void CommandFailed(DbCommand command, CommandErrorEventData eventData)
    {
        CommandEnding(eventData.CommandId);

        base.CommandFailed(command, eventData);
    }

    public override async Task CommandFailedAsync(DbCommand command, CommandErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        await CommandEndingAsync(eventData.CommandId);

        await base.CommandFailedAsync(command, eventData, cancellationToken);
    }
    #endregion
}
