/*
 * Carries the Argo CD applications, gateways and undeployable application/gateway pairs attached
 * to an action. Callers ask it which repository URLs need Git credentials, then hand the resolved
 * credentials back to be stored.
 */
using System;
using System.Linq;
using Octopus.Core.Features.Kubernetes.ArgoCD.Mapping;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Executions;

public class ArgoCDActionCustomProperties : ActionCustomProperties, IActionCustomPropertiesWithUnresolvedGitCredentials, IDeepCloneable<ArgoCDActionCustomProperties>
{
    public GitUrlCredentials[] GitCredentials { get; set; } = [];
    public ArgoCDApplication[] Applications { get; set; } = [];
    public (ArgoCDApplication Application, ArgoCDGateway ArgoCDGateway)[] UndeployableApplications { get; set; } = [];
    public ArgoCDGateway[] Gateways { get; set; } = [];

    /// <summary>
    /// Gathers every application's repository URLs and drops duplicates. It also skips URLs that
    /// IsPossibleArgoCDOciUrl flags, so only Git URLs are resolved; two applications sharing one
    /// URL give one entry.
    /// </summary>
    public Uri[] GetGitCredentialsToResolve() => Applications
        .SelectMany(a => a.RepoUrls)
        .Distinct()
        .Where(u => !u.IsPossibleArgoCDOciUrl())
        .ToArray();

    /// <summary>
    /// Replaces GitCredentials wholesale, mapping each tuple's items in order to Url, Username and
    /// Password; an empty array clears them.
    /// </summary>
    public void SetCredentials((Uri, string, SensitiveString)[] gitCredentials)
    {
        GitCredentials = gitCredentials
            .Select(c => new GitUrlCredentials
            {
                Url = c.Item1,
                Username = c.Item2,
                Password = c.Item3
            }).ToArray();
    }
    
    /// <summary>
    /// Clones each application and gateway into a fresh instance; the explicit interface version
    /// below builds the same result typed as this class.
    /// </summary>
    public override ActionCustomProperties DeepClone()
    {
        return new ArgoCDActionCustomProperties
        {
            Applications = Applications.Select(a => a.DeepClone()).ToArray(),
            Gateways = Gateways.Select(g => g.DeepClone()).ToArray(),
        };
    }
    ArgoCDActionCustomProperties IDeepCloneable<ArgoCDActionCustomProperties>.DeepClone()
    {
        return new ArgoCDActionCustomProperties
        {
            Applications = Applications.Select(a => a.DeepClone()).ToArray(),
            Gateways = Gateways.Select(g => g.DeepClone()).ToArray(),
        };
    }
}
