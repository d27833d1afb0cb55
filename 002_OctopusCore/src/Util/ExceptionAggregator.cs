namespace Octopus.Core.Util;

/// <summary>
/// Runs several steps even when some of them fail, capturing each failure, and throws them all
/// together at the end.
/// </summary>
public class ExceptionAggregator
{
    readonly List<Exception> exceptions = new();

    public void Run(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            exceptions.Add(ex);
        }
    }

    public async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            exceptions.Add(ex);
        }
    }

    public void ThrowIfAnyExceptionsCaptured()
    {
        if (exceptions.Count == 1) throw exceptions[0];
        if (exceptions.Count > 1) throw new AggregateException(exceptions);
    }
}
