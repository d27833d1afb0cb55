// Stand-in for the Octopus.Diagnostics library (outside code that no registry here serves): written from this program's calls.
using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics;

namespace Octopus.Diagnostics.Database;

/// <summary>
/// Turns a data library's diagnostic events about database commands into activities: one starts
/// when a command starts and stops when it ends or fails. The events' payloads are read by property
/// name, as the libraries publish them as objects of their own types.
/// </summary>
public abstract class DatabaseCommandDiagnosticListener : IObserver<KeyValuePair<string, object?>>
{
    /// <summary>The source of the database activities; its name falls under the program's "Octopus.*" sources.</summary>
    public static readonly ActivitySource ActivitySource = new("Octopus.Database");

    readonly ConcurrentDictionary<Guid, Activity> running = new();

    /// <summary>What kind of event this is: a command starting, ending, failing, or none of these.</summary>
    protected abstract CommandEventKind KindOf(string eventName);

    /// <summary>The name of the property of the payload that identifies the command across its events.</summary>
    protected abstract string CommandIdProperty { get; }

    /// <summary>The name the activity takes for a command.</summary>
    protected abstract string ActivityName(DbCommand? command);

    public void OnNext(KeyValuePair<string, object?> diagnosticEvent)
    {
        var payload = diagnosticEvent.Value;
        if (payload == null) return;

        var kind = KindOf(diagnosticEvent.Key);
        if (kind == CommandEventKind.None) return;
        if (Read(payload, CommandIdProperty) is not Guid commandId) return;

        switch (kind)
        {
            case CommandEventKind.Starting:
                var command = Read(payload, "Command") as DbCommand;
                var activity = ActivitySource.StartActivity(ActivityName(command), ActivityKind.Client);
                if (activity == null) return;
                if (command != null)
                {
                    activity.SetTag("db.system", "mssql");
                    activity.SetTag("db.name", command.Connection?.Database);
                    activity.SetTag("server.address", command.Connection?.DataSource);
                    activity.SetTag("db.statement", command.CommandText);
                }
                running[commandId] = activity;
                break;

            case CommandEventKind.Ended:
                if (running.TryRemove(commandId, out var ended))
                    ended.Stop();
                break;

            case CommandEventKind.Failed:
                if (running.TryRemove(commandId, out var failed))
                {
                    if (Read(payload, "Exception") is Exception exception)
                    {
                        failed.SetStatus(ActivityStatusCode.Error, exception.Message);
                        failed.AddException(exception);
                    }
                    else
                    {
                        failed.SetStatus(ActivityStatusCode.Error);
                    }
                    failed.Stop();
                }
                break;
        }
    }

    public void OnCompleted()
    {
        foreach (var id in running.Keys)
        {
            if (running.TryRemove(id, out var activity))
                activity.Stop();
        }
    }

    public void OnError(Exception error)
    {
    }

    static object? Read(object payload, string property)
        => payload.GetType().GetProperty(property)?.GetValue(payload);

    protected enum CommandEventKind
    {
        None,
        Starting,
        Ended,
        Failed
    }
}

/// <summary>
/// Database activities from the SQL Server client's listener ("SqlClientDiagnosticListener"): its
/// WriteCommandBefore, WriteCommandAfter and WriteCommandError events, keyed by OperationId.
/// </summary>
public class SqlClientDiagnosticListener : DatabaseCommandDiagnosticListener
{
    protected override string CommandIdProperty => "OperationId";

    protected override CommandEventKind KindOf(string eventName)
    {
        if (eventName.EndsWith(".WriteCommandBefore", StringComparison.Ordinal)) return CommandEventKind.Starting;
        if (eventName.EndsWith(".WriteCommandAfter", StringComparison.Ordinal)) return CommandEventKind.Ended;
        if (eventName.EndsWith(".WriteCommandError", StringComparison.Ordinal)) return CommandEventKind.Failed;
        return CommandEventKind.None;
    }

    protected override string ActivityName(DbCommand? command)
        => command?.Connection?.Database is { Length: > 0 } database ? $"SQL {database}" : "SQL";
}

/// <summary>
/// Database activities from Entity Framework Core's listener ("Microsoft.EntityFrameworkCore"): its
/// CommandExecuting, CommandExecuted and CommandError events, keyed by CommandId.
/// </summary>
public class EntityFrameworkCoreDiagnosticListener : DatabaseCommandDiagnosticListener
{
    protected override string CommandIdProperty => "CommandId";

    protected override CommandEventKind KindOf(string eventName)
    {
        if (eventName.EndsWith(".Database.Command.CommandExecuting", StringComparison.Ordinal)) return CommandEventKind.Starting;
        if (eventName.EndsWith(".Database.Command.CommandExecuted", StringComparison.Ordinal)) return CommandEventKind.Ended;
        if (eventName.EndsWith(".Database.Command.CommandError", StringComparison.Ordinal)) return CommandEventKind.Failed;
        return CommandEventKind.None;
    }

    protected override string ActivityName(DbCommand? command)
        => command?.Connection?.Database is { Length: > 0 } database ? $"EF Core {database}" : "EF Core";
}
