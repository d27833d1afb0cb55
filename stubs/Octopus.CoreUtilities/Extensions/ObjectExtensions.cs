// Stand-in for the Octopus.CoreUtilities library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.CoreUtilities.Extensions;

public static class ObjectExtensions
{
    /// <summary>Runs the action on the value and hands the same value on, so that a chain of calls can set it up.</summary>
    public static T Tee<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }

    /// <summary>Hands the value to the function and returns what it gives, so that a chain of calls can change course on a condition.</summary>
    public static TResult Map<T, TResult>(this T value, Func<T, TResult> map) => map(value);
}
