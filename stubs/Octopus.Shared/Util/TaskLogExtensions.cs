// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Util;

public static class TaskLogExtensions
{
    /// <summary>Awaits the task; a failure is written to the program's own log, then thrown on.</summary>
    public static async Task<T> Log<T>(this Task<T> task)
    {
        try
        {
            return await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Octopus.Shared.Diagnostics.Log.System().Error(ex);
            throw;
        }
    }
}
