// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Util;

public static class ExceptionContainerExtensions
{
    /// <summary>The exception that matters: the single inner exception of aggregate, reflection and type-initializer wrappers.</summary>
    public static Exception UnpackFromContainers(this Exception error)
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
