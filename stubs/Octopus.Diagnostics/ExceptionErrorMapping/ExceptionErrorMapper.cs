// Stand-in for the Octopus.Diagnostics library (outside code that no registry here serves): written from this program's calls.
using System.Diagnostics.CodeAnalysis;

namespace Octopus.Diagnostics.ExceptionErrorMapping;

/// <summary>
/// Turns exceptions into <see cref="ErrorInfo"/>: each registration names an exception type (its
/// subtypes match too), an optional test, and how to describe it. Registrations are tried in the
/// order they were made, so a tested one goes before a catch-all for the same type; after its own,
/// a mapper asks the mappers linked to it as children.
/// </summary>
public class ExceptionErrorMapper
{
    readonly object gate = new();
    readonly List<Registration> registrations = new();
    readonly List<ExceptionErrorMapper> linkedChildren = new();

    public void Register<TException>(Func<TException, ErrorInfo> map) where TException : Exception
        => Register<TException>(_ => true, map);

    public void Register<TException>(Func<TException, bool> predicate, Func<TException, ErrorInfo> map) where TException : Exception
    {
        lock (gate)
        {
            registrations.Add(new Registration(typeof(TException), e => predicate((TException)e), e => map((TException)e)));
        }
    }

    /// <summary>Lets this mapper also answer with the registrations of another one.</summary>
    public void AddLinkedChild(ExceptionErrorMapper child)
    {
        lock (gate)
        {
            if (!ReferenceEquals(child, this) && !linkedChildren.Contains(child))
                linkedChildren.Add(child);
        }
    }

    public bool TryMap(Exception exception, [NotNullWhen(true)] out ErrorInfo? errorInfo)
        => TryMap(exception, new HashSet<ExceptionErrorMapper>(), out errorInfo);

    bool TryMap(Exception exception, HashSet<ExceptionErrorMapper> visited, [NotNullWhen(true)] out ErrorInfo? errorInfo)
    {
        errorInfo = null;
        if (!visited.Add(this))
            return false;

        Registration[] own;
        ExceptionErrorMapper[] children;
        lock (gate)
        {
            own = registrations.ToArray();
            children = linkedChildren.ToArray();
        }

        foreach (var registration in own)
        {
            if (registration.ExceptionType.IsInstanceOfType(exception) && registration.Predicate(exception))
            {
                errorInfo = registration.Map(exception);
                return true;
            }
        }

        foreach (var child in children)
        {
            if (child.TryMap(exception, visited, out errorInfo))
                return true;
        }

        return false;
    }

    sealed record Registration(Type ExceptionType, Func<Exception, bool> Predicate, Func<Exception, ErrorInfo> Map);
}
