/*
 * Exception that carries the deployment target on which a transient machine error was detected,
 * with the underlying cause kept as its inner exception.
 */
using Octopus.Core.ExecutionsV2.Machines;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class TransientDeploymentTargetException : Exception
{
    public TransientDeploymentTargetException(ExecutionsDeploymentTarget target, Exception innerException)
        : base("A transient machine error has been detected", innerException)
    {
        Target = target;
    }

    public ExecutionsDeploymentTarget Target { get; }
}
