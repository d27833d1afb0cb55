/*
 * Exception that carries only a message; its distinct type lets callers catch this case on its
 * own.
 */
using System;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Helm;

public class UnsupportedHelmConfigurationException : Exception
{
    public UnsupportedHelmConfigurationException(string message)
        : base(message)
    {
    }
}
