/*
 * Exception for a Git credential that cannot be found, carrying only a message.
 */
using System;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git
{
    public class GitCredentialNotFoundException : Exception
    {
        public GitCredentialNotFoundException(string message) : base(message) 
        {
        }
    }
}
