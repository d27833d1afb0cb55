/*
 * Flattens an action's gateways, applications and Git credentials into records of strings and
 * string arrays, one record per item and in source order; typed ids, namespaces, URIs and the
 * password become plain strings.
 */
using System.Linq;
using Octopus.Core.Features.Kubernetes.ArgoCD.Executions;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

/// <summary>
/// Turns an Argo CD action's custom properties into the plain form that is serialised, encrypted,
/// into the custom properties file the Argo CD commands read.
/// </summary>
public static class ArgoCDCustomPropertiesMapper
{
    public static ArgoCDCustomPropertiesDto MapToDto(ArgoCDActionCustomProperties customProperties)
    {
        return new ArgoCDCustomPropertiesDto(
            customProperties.Gateways
                .Select(gateway => new ArgoCDGatewayDto(gateway.Id, gateway.Name))
                .ToArray(),
            customProperties.Applications
                .Select(application => new ArgoCDApplicationDto(
                    application.Id,
                    application.Name,
                    application.ArgoCDGatewayId.Value,
                    application.KubernetesNamespace.Value,
                    application.Manifest,
                    application.DefaultRegistry,
                    application.RepoUrls.Select(url => url.AbsoluteUri).ToArray()))
                .ToArray(),
            customProperties.GitCredentials
                .Select(credential => new ArgoCDGitCredentialDto(credential.Url.AbsoluteUri, credential.Username, credential.Password.Value))
                .ToArray());
    }
}

/// <summary>
/// The credentials sit under the name Credentials, although they are filled from GitCredentials.
/// </summary>
public record ArgoCDCustomPropertiesDto(ArgoCDGatewayDto[] Gateways, ArgoCDApplicationDto[] Applications, ArgoCDGitCredentialDto[] Credentials);

public record ArgoCDGatewayDto(string Id, string Name);

/// <summary>
/// GatewayId and KubernetesNamespace hold the Value of the application's typed fields.
/// </summary>
public record ArgoCDApplicationDto(
    string Id,
    string Name,
    string GatewayId,
    string KubernetesNamespace,
    string Manifest,
    string DefaultRegistry,
    string[] RepoUrls);

public record ArgoCDGitCredentialDto(string Url, string Username, string Password);
