/*
 * ArgumentException whose message names the given ref and says the ref source being updated was
 * not found.
 */
using System;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Helm;

public class InvalidSourceRefException : ArgumentException
{
    public InvalidSourceRefException(string invalidRef) : base(GenerateErrorMessage(invalidRef))
    {
    }

    private static string GenerateErrorMessage(string invalidRef) =>
        "Attempting to update ref source "+ invalidRef+" which was not found";
}
