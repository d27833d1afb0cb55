/*
 * Keeps an operation's execution context as an ordered list of segments behind a lock. SetContext
 * replaces the whole list with one segment and AppendContext adds one. Context renders the list as
 * a dot-separated string, or null when the list is empty.
 */
using Octopus.Core.Infrastructure.ExecutionContext;
using Serilog;

namespace Octopus.Core.Infrastructure.ExecutionContext;

internal class ExecutionContextProvider : IExecutionContextProvider
{
    const char Separator = '.';

    readonly object mutex = new();

    readonly List<string> context = [];

    public string? Context
    {
        get
        {
            lock (mutex)
            {
                return GetContextString();
            }
        }
    }

    public void SetContext(string? newContext)
    {
        // Null or empty input is ignored, so SetContext can never clear the context.
        if (string.IsNullOrEmpty(newContext))
        {
            return;
        }

        string? oldContext;
        lock (mutex)
        {
            oldContext = GetContextString();
            context.Clear();
            context.Add(newContext);
        }

        if (!string.IsNullOrEmpty(oldContext))
        {
            Log.Logger.ForContext<ExecutionContextProvider>().Verbose(
                "Operation with context '{PreviousContext}' has been replaced by '{NewContext}'",
                oldContext,
                newContext);
        }
    }

    public void AppendContext(string? newContext)
    {
        if (string.IsNullOrEmpty(newContext))
        {
            return;
        }

        lock (mutex)
        {
            // Skips a segment equal to the last one, so appending b to a.b leaves a.b.
            if (context.Any() && context.Last() == newContext)
            {
                return;
            }

            context.Add(newContext);
        }
    }

    private string? GetContextString()
    {
        if (context.Count == 0)
        {
            return null;
        }

        // Repeats up to five segments long are collapsed first. If more than ten segments remain,
        // only the first and last five are kept around "...", so s1 to s12 become
        // s1.s2.s3.s4.s5...s8.s9.s10.s11.s12.
        var c = ExecutionContextRepetitionRemover.Remove(context, 5).ToArray();
        return (c.Length > 10)
            ? string.Join(Separator, c[..5]) + "..." + string.Join(Separator, c[^5..])
            : string.Join(Separator, c.Take(10));
    }
}
