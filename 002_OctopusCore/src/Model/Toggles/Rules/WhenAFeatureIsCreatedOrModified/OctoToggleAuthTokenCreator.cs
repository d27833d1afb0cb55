/*
 * Signs short-lived JWTs for this installation using a publishing signing key. Also declares the
 * v2 manifest classes: a manifest holding features, where each feature holds toggle definitions
 * that each name an environment, all as plain settable properties.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Licensing;
using Octopus.Time;

namespace Octopus.Core.Model.Toggles.Rules.WhenAFeatureIsCreatedOrModified;

public class OctoToggleAuthTokenCreator : IOctoToggleAuthTokenCreator
{
    readonly IInstallationIdProvider installationIdProvider;
    readonly IServerUrlConfiguration serverUrlConfiguration;
    readonly IClock clock;
    /// <summary>
    /// Length of the validity window, in minutes, between the token's not-before and expiry times.
    /// </summary>
    const int TokenExpiryMinutes = 5;

    public OctoToggleAuthTokenCreator(IInstallationIdProvider installationIdProvider, IServerUrlConfiguration serverUrlConfiguration, IClock clock)
    {
        this.installationIdProvider = installationIdProvider;
        this.serverUrlConfiguration = serverUrlConfiguration;
        this.clock = clock;
    }

    public string CreateAuthenticationToken(FeatureTogglePublishingSigningKey signingKey)
    {
        var issuer = serverUrlConfiguration.BaseUrl.AbsoluteUri.Trim('/');

        // The subject is the installation id as a string, so every token from this server carries
        // the same sub.
        var subjectIdentity = new ClaimsIdentity(new List<Claim> { new("sub", installationIdProvider.GetInstallationId().ToString()) });

        var now = clock.GetUtcTime();
        // For example, a clock reading of 10:00 UTC gives nbf 10:00 and exp 10:05.
        var expiry = now.AddMinutes(TokenExpiryMinutes);
        // The audience is the key's RegistrationId, which stays null until RecordRegistration has
        // been called on the key.
        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Subject = subjectIdentity,
            Audience = signingKey.RegistrationId,
            NotBefore = now.UtcDateTime,
            Expires = expiry.UtcDateTime,
            SigningCredentials = signingKey.GenerateSigningCredentials()
        };
        // With default times off, only the explicit nbf and exp are written, and no iat is added.
        var tokenHandler = new JsonWebTokenHandler { SetDefaultTimesOnTokenCreation = false };
        return tokenHandler.CreateToken(tokenDescriptor);
    }
}

/// <summary>
/// Wire shape of one project's features under the v2 schema.
/// </summary>
public class OctoToggleFeatureManifestV2
{
    public const string SchemaVersion = "v2";

    /// <summary>
    /// Get-only and fixed to SchemaVersion, so it is written when serialized and never set from
    /// input.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyOrder(0)]
    public string FeatureManifestSchemaVersion => SchemaVersion;
    public string ProjectId { get; set; }
    public OctoToggleFeatureV2[] Features { get; set; }

    public OctoToggleFeatureManifestV2(string projectId, OctoToggleFeatureV2[] features)
    {
        ProjectId = projectId;
        Features = features;
    }
}

public class OctoToggleFeatureV2
{
    public string Id { get; set; }
    public string SpaceId { get; set; }
    public string ProjectId { get; set; }
    public string Name { get; set; }
    public string Slug { get; set; }
    public OctoToggleToggleDefinitionV2[] Toggles { get; set; }

    public OctoToggleFeatureV2(string id, string spaceId, string projectId, string name, string slug, OctoToggleToggleDefinitionV2[] toggles)
    {
        Id = id;
        SpaceId = spaceId;
        ProjectId = projectId;
        Name = name;
        Slug = slug;
        Toggles = toggles;
    }
}

/// <summary>
/// One environment's settings for a feature in flattened form, with strategies as strings and sets
/// as arrays.
/// </summary>
public class OctoToggleToggleDefinitionV2
{
    public string FeatureId { get; set; }
    public string DeploymentEnvironmentId { get; set; }
    public bool IsEnabled { get; set; }
    public string ToggleStrategy { get; set; }
    public string TenantTargetingStrategy { get; set; }
    public int? RolloutPercentage { get; set; }
    public string[] Tenants { get; set; }
    public string[] ExcludedTenants { get; set; }
    public KeyValuePair<string, string>[] Segments { get; set; }

    /// <summary>
    /// RolloutPercentage stays null and the three arrays start empty, so they serialize as empty
    /// arrays unless the caller fills them.
    /// </summary>
    public OctoToggleToggleDefinitionV2(string featureId,
        string deploymentEnvironmentId,
        bool isEnabled,
        string toggleStrategy,
        string tenantTargetingStrategy)
    {
        FeatureId = featureId;
        DeploymentEnvironmentId = deploymentEnvironmentId;
        IsEnabled = isEnabled;
        ToggleStrategy = toggleStrategy;
        TenantTargetingStrategy = tenantTargetingStrategy;
        Tenants = Array.Empty<string>();
        ExcludedTenants = Array.Empty<string>();
        Segments = Array.Empty<KeyValuePair<string, string>>();
    }
}
