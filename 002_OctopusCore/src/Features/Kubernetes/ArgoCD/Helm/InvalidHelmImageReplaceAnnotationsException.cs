/*
 * Exception that only passes a caller-supplied message to the base Exception.
 */
using System;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Helm;

public class InvalidHelmImageReplaceAnnotationsException : Exception
{
    public InvalidHelmImageReplaceAnnotationsException(string message) : base(message)
    {
    }
}
