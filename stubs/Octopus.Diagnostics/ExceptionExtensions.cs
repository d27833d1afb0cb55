// Stand-in for the Octopus.Diagnostics library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Diagnostics;

public static class ExceptionExtensions
{
    /// <summary>The message of the exception and of each inner one, with the stack traces unless asked not to.</summary>
    public static string PrettyPrint(this Exception error, bool printStackTrace = true)
    {
        var builder = new System.Text.StringBuilder();
        var current = Unpack(error);
        var depth = 0;
        while (current != null)
        {
            if (depth > 0) builder.AppendLine("--Inner Exception--");
            builder.AppendLine(current.Message);
            if (current is AggregateException aggregate && aggregate.InnerExceptions.Count > 1)
            {
                foreach (var inner in aggregate.InnerExceptions)
                    builder.AppendLine(inner.PrettyPrint(printStackTrace));
                break;
            }
            if (printStackTrace && current.StackTrace != null)
            {
                builder.Append(current.GetType().FullName).AppendLine(":");
                builder.AppendLine(current.StackTrace);
            }
            current = current.InnerException;
            depth++;
        }
        return builder.ToString().TrimEnd();
    }

    // The exception that matters: the single inner exception of aggregate, reflection and type-initializer wrappers.
    static Exception Unpack(Exception error)
    {
        while (true)
        {
            switch (error)
            {
                case AggregateException aggregate when aggregate.InnerExceptions.Count == 1:
                    error = aggregate.InnerExceptions[0];
                    continue;
                case System.Reflection.TargetInvocationException { InnerException: not null } invocation:
                    error = invocation.InnerException;
                    continue;
                case TypeInitializationException { InnerException: not null } initialization:
                    error = initialization.InnerException;
                    continue;
                default:
                    return error;
            }
        }
    }
}
