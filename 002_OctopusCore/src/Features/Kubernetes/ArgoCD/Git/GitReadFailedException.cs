/*
 * Exception carrying only a message, thrown by the repository factory when the target branch is
 * not found.
 */
using System;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git
{
    public class GitReadFailedException : Exception
    {
        public GitReadFailedException(string message) : base(message) 
        {
        }
    }
}
