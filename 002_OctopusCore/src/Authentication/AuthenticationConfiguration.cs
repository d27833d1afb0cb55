/*
 * Holds the single authentication settings document. Every public setting is a NotMapped wrapper
 * over a nested JsonData object, so the stored form is that one object and not separate columns.
 * Defaults come from the constructor and from JsonData's initialisers. The maximum session
 * duration and the API key expiry days have private setters. They change only through methods that
 * validate them and throw domain exceptions on bad values.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using FluentValidation.Results;
using Octopus.Core.Model.Exceptions;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Authentication;

public partial class AuthenticationConfiguration : ConfigurationDocument
{
    /// <summary>
    /// ChangeApiKeyExpiry and the JsonData defaults use these day counts, and 1096 is the hard
    /// ceiling for any configured maximum.
    /// </summary>
    public const int ApiKeyDefaultExpiryDaysDefault = 180;
    public const int ApiKeyMaxExpiryDaysDefault = 366;
    public const int ApiKeyMaxExpiryDaysLimit = 1096;

    JsonData Json { get; } = new JsonData();

    /// <summary>
    /// Every instance is given AuthenticationConfigurationStore.SingletonId as its ID.
    /// </summary>
    public AuthenticationConfiguration()
        : base(AuthenticationConfigurationStore.SingletonId)
    {
        TrustedRedirectUrls = [];
        IsSelfServiceIdentityEditingEnabled = true;
        ConfigurationSchemaVersion = "1.0";
    }

    [NotMapped]
    public string ConfigurationSchemaVersion
    {
        get => Json.ConfigurationSchemaVersion;
        set => Json.ConfigurationSchemaVersion = value;
    }

    [NotMapped]
    public string[] TrustedRedirectUrls
    {
        get => Json.TrustedRedirectUrls;
        set => Json.TrustedRedirectUrls = value;
    }

    [NotMapped]
    public bool AutoLoginEnabled
    {
        get => Json.AutoLoginEnabled;
        set => Json.AutoLoginEnabled = value;
    }

    [NotMapped]
    public bool IsSelfServiceIdentityEditingEnabled
    {
        get => Json.IsSelfServiceIdentityEditingEnabled;
        set => Json.IsSelfServiceIdentityEditingEnabled = value;
    }

    [NotMapped]
    public string? CookieDomain
    {
        get => Json.CookieDomain;
        set => Json.CookieDomain = value;
    }

    [NotMapped]
    public int SessionTimeoutInSeconds
    {
        get => Json.SessionTimeoutInSeconds;
        set => Json.SessionTimeoutInSeconds = value;
    }

    [NotMapped]
    public int MaximumSessionDurationInSeconds
    {
        get => Json.MaximumSessionDurationInSeconds;
        private set => Json.MaximumSessionDurationInSeconds = value;
    }

    [NotMapped]
    public bool RememberMeEnabled
    {
        get => Json.RememberMeEnabled;
        set => Json.RememberMeEnabled = value;
    }

    [NotMapped]
    public bool UserApiKeysEnabled
    {
        get => Json.UserApiKeysEnabled;
        set => Json.UserApiKeysEnabled = value;
    }

    [NotMapped]
    public int ApiKeyDefaultExpiryDays
    {
        get => Json.ApiKeyDefaultExpiryDays;
        private set => Json.ApiKeyDefaultExpiryDays = value;
    }

    [NotMapped]
    public int ApiKeyMaxExpiryDays
    {
        get => Json.ApiKeyMaxExpiryDays;
        private set => Json.ApiKeyMaxExpiryDays = value;
    }

    /// <summary>
    /// The checks run in order, so the first broken rule is the one reported. Both values must be
    /// at least 1, the maximum at most 1096, and the default no larger than the maximum. For
    /// example, (30, 2000) fails the limit check, (200, 180) fails the last check, and (90, 365) is
    /// stored. Both values are assigned only after every check passes.
    /// </summary>
    public void ChangeApiKeyExpiry(int defaultExpiryDays, int maxExpiryDays)
    {
        if (defaultExpiryDays < 1)
            throw new DomainException("API key default expiry days cannot be less than 1");

        if (maxExpiryDays < 1)
            throw new DomainException("API key maximum expiry days cannot be less than 1");

        if (maxExpiryDays > ApiKeyMaxExpiryDaysLimit)
            throw new DomainException($"API key default expiry days cannot be greater than {ApiKeyMaxExpiryDaysLimit}");

        if (defaultExpiryDays > maxExpiryDays)
            throw new DomainException("API key default expiry days cannot be greater than API key maximum expiry days");

        ApiKeyDefaultExpiryDays = defaultExpiryDays;
        ApiKeyMaxExpiryDays = maxExpiryDays;
    }

    [NotMapped]
    public string? OidcIssuerUrl
    {
        get => Json.OidcIssuerUrl;
        set => Json.OidcIssuerUrl = value;
    }

    /// <summary>
    /// The new value is compared with the current session timeout, so set the timeout first when
    /// raising both; a value equal to the timeout is allowed. The SessionTimeoutInSeconds setter
    /// does no check against this maximum.
    /// </summary>
    public void SetMaximumSessionDurationInSeconds(int maximumSessionDurationInSeconds)
    {
        if (maximumSessionDurationInSeconds < SessionTimeoutInSeconds)
        {
            var validationFailure = new ValidationFailure(
                nameof(MaximumSessionDurationInSeconds),
                "Maximum session duration cannot be lower than session timeout.");

            throw new DomainValidationException(new ValidationResult(new[] { validationFailure }));
        }

        MaximumSessionDurationInSeconds = maximumSessionDurationInSeconds;
    }

    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public sealed partial class JsonData
    {
        public string? ConfigurationSchemaVersion { get; set; }

        public string[]? TrustedRedirectUrls { get; set; }

        public bool AutoLoginEnabled { get; set; }

        public bool IsSelfServiceIdentityEditingEnabled { get; set; }

        public string? CookieDomain { get; set; }

        /// <summary>
        /// 1200 seconds is 20 minutes.
        /// </summary>
        public int SessionTimeoutInSeconds { get; set; } = 1200;

        /// <summary>
        /// 20 days is 1,728,000 seconds.
        /// </summary>
        public int MaximumSessionDurationInSeconds { get; set; } = (int)TimeSpan.FromDays(20).TotalSeconds;

        public bool RememberMeEnabled { get; set; } = true;

        public bool UserApiKeysEnabled { get; set; } = true;

        public int ApiKeyDefaultExpiryDays { get; set; } = ApiKeyDefaultExpiryDaysDefault;

        public int ApiKeyMaxExpiryDays { get; set; } = ApiKeyMaxExpiryDaysDefault;

        public string? OidcIssuerUrl { get; set; }
    }
}
