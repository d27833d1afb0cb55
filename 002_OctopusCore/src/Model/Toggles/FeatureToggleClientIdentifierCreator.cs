/*
 * Builds a signed JWT that identifies a feature toggle client for one project, environment and
 * tenant, and can stamp it with a release version. Create loads the project first. If the project
 * has no primary client identifier signing key yet, Create initializes one and saves the project
 * as a system action before any signing, so CreateClientIdentifierJwt can rely on the key being
 * there. The token's subject comes from FeatureToggle.BuildClientIdentifierSubject and its issuer
 * from the server base URL. The token carries no issued-at, not-before or expiry claims.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Features.Licensing;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Versioning.Octopus;
using Serilog;

namespace Octopus.Core.Model.Toggles;

public interface IFeatureToggleClientIdentifierCreator
{
    Task<string> Create(SpaceId spaceId, ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId tenantId, OctopusVersion? releaseVersion, CancellationToken cancellationToken);
}

public class FeatureToggleClientIdentifierCreator : IFeatureToggleClientIdentifierCreator
{
    readonly IDocumentStore<Project, string> projectDocumentStore;
    readonly IInstallationIdProvider installationIdProvider;
    readonly IServerUrlConfiguration serverUrlConfiguration;
    readonly ILogger logger;

    public FeatureToggleClientIdentifierCreator(IDocumentStore<Project, string> projectDocumentStore, IInstallationIdProvider installationIdProvider, IServerUrlConfiguration serverUrlConfiguration, ILogger logger)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.installationIdProvider = installationIdProvider;
        this.serverUrlConfiguration = serverUrlConfiguration;
        this.logger = logger;
    }

    /// <summary>
    /// Expects the project to already hold a primary signing key, which Create guarantees; the key
    /// is read with the null-forgiving operator.
    /// </summary>
    string CreateClientIdentifierJwt(Project project, DeploymentEnvironmentId environmentId, TenantId tenantId, OctopusVersion? releaseVersion = null)
    {
        var subject = FeatureToggle.BuildClientIdentifierSubject(
            installationIdProvider.GetInstallationId(),
            project.Id.ToProjectId(),
            environmentId,
            tenantId);

        var additionalClaims = new Dictionary<string, object>();
        // The release_version claim is added only when a version is given, and it uses
        // OriginalString so the version text is kept as originally written.
        if (releaseVersion != null)
        {
            additionalClaims.Add("release_version", releaseVersion.OriginalString);
        }

        // The issuer is the base URL's AbsoluteUri with any '/' trimmed from either end, so a URI
        // ending in a slash loses it.
        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Issuer = serverUrlConfiguration.BaseUrl.AbsoluteUri.Trim('/'),
            Subject = new ClaimsIdentity(new List<Claim> { new("sub", subject) }),
            SigningCredentials = project.PrimaryFeatureToggleClientIdentifierSigningKey!.GenerateSigningCredentials(),
            Claims = additionalClaims
        };
        // With default times turned off, the handler adds no iat, nbf or exp, so the token has no
        // expiry.
        var tokenHandler = new JsonWebTokenHandler { SetDefaultTimesOnTokenCreation = false };
        return tokenHandler.CreateToken(tokenDescriptor);
    }

    public async Task<string> Create(SpaceId spaceId, ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId tenantId, OctopusVersion? releaseVersion, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(projectId.Value, cancellationToken);
        if (project.PrimaryFeatureToggleClientIdentifierSigningKey == null)
        {
            logger.Information("Project {ProjectId} does not have a primary feature toggle client identifier signing key. Initializing.", project.Id);
            project.InitializeFeatureToggleClientIdentifierSigningKey();
            // Saving the initialized key before signing means later calls load a project that
            // already has the key and skip this branch.
            await projectDocumentStore.AsSystemRunner("Signing key initialization happens during project creation for all new projects, however other paths such as deployment creation may trigger signing key initialization for a existing projects. Signing key initialization is a system-level action.").Update(project, cancellationToken);
        }

        return CreateClientIdentifierJwt(project, environmentId, tenantId, releaseVersion);
    }
}
