/*
 * An exception that carries only a message, named for Argo CD application health verification.
 */
using System;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public class VerifyArgoCDApplicationHealthyException : Exception
{
    public VerifyArgoCDApplicationHealthyException(string message) : base(message)
    {
    }
}
