/*
 * Produces a signed JWT that identifies one feature toggle client: a project in a deployment
 * environment, optionally for one tenant. Create loads the project and, if it has no primary
 * signing key yet, creates one and saves the project as a system-level action. Only then does
 * CreateClientIdentifierJwt run, because it reads that key with a null-forgiving operator. The
 * token's subject is a Base64 string built from the installation id, project, environment and
 * tenant. Its issuer is the server base URL.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Features.Licensing;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Versioning.Octopus;
using Serilog;

namespace Octopus.Core.Model.FeatureToggles
{
    public class FeatureToggleClientIdentifierCreator(
        IDocumentStore<Project, string> projectDocumentStore,
        IInstallationIdProvider installationIdProvider,
        IServerUrlConfiguration serverUrlConfiguration,
        ILogger logger) : IFeatureToggleClientIdentifierCreator
    {
        /// <summary>
        /// The release_version claim is added only when a version is supplied. The handler is told
        /// not to set default times, so the token carries no issued-at, not-before or expiry
        /// values.
        /// </summary>
        private string CreateClientIdentifierJwt(
            Project project,
            DeploymentEnvironmentId environmentId,
            TenantId tenantId,
            OctopusVersion releaseVersion = null)
        {
            var subject = BuildClientIdentifierSubject(
                installationIdProvider.GetInstallationId(),
                project.Id.ToProjectId(),
                environmentId,
                tenantId);

            var claims = new Dictionary<string, object?>();
            if (releaseVersion is not null)
            {
                claims.Add("release_version", releaseVersion.OriginalString);
            }

            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Issuer = serverUrlConfiguration.BaseUrl.AbsoluteUri.Trim('/'),
                Subject = new ClaimsIdentity([new Claim("sub", subject)]),
                SigningCredentials = project.PrimaryFeatureToggleClientIdentifierSigningKey!.GenerateSigningCredentials(),
                Claims = claims
            };

            var tokenHandler = new JsonWebTokenHandler
            {
                SetDefaultTimesOnTokenCreation = false
            };
            return tokenHandler.CreateToken(tokenDescriptor);
        }

        public async Task<string> Create(
            SpaceId spaceId,
            ProjectId projectId,
            DeploymentEnvironmentId environmentId,
            TenantId tenantId,
            OctopusVersion? releaseVersion,
            CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(projectId.Value, cancellationToken);
            
            // Projects created before keys existed reach this branch. The key must be saved, so
            // that tokens issued later are signed with the same key.
            if (project.PrimaryFeatureToggleClientIdentifierSigningKey is null)
            {
                logger.Information(
                    "Project {ProjectId} does not have a primary feature toggle client identifier signing key. Initializing.",
                    project.Id);
                project.InitializeFeatureToggleClientIdentifierSigningKey();
                
                // The update runs through a system runner, so a caller's own permissions do not
                // block saving the new key.
                await DocumentStoreExtensionMethods.AsSystemRunner(projectDocumentStore, "Signing key initialization happens during project creation for all new projects, however other paths such as deployment creation may trigger signing key initialization for a existing projects. Signing key initialization is a system-level action.")
                    .Update(project, cancellationToken);
            }
            
            return CreateClientIdentifierJwt(project, environmentId, tenantId, releaseVersion);
        }

        /// <summary>
        /// The parts are joined with colons and then Base64-encoded from UTF-8. For example, an
        /// installation id G, project Projects-1 and environment Environments-2 give the Base64 of
        /// "G:Projects-1:Environments-2". A tenant Tenants-3 adds ":Tenants-3" to that string. A
        /// null tenant leaves the tenant segment out entirely.
        /// </summary>
        internal static string BuildClientIdentifierSubject(Guid installationId, ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId? tenantId)
        {
            return tenantId == null 
                ? AsBase64String($"{installationId}:{projectId.Value}:{environmentId.Value}")
                : AsBase64String($"{installationId}:{projectId.Value}:{environmentId.Value}:{tenantId.Value}");
        }

        private static string AsBase64String(string input)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(input));
        }
    }
}
