/*
 * Holds the Let's Encrypt settings record, whose id from the constructor is SingletonId. Every
 * public setting is a NotMapped pass-through to the nested JsonData object, so Entity Framework
 * maps none of them as columns. Reading or writing a property reads or changes that object
 * directly. The entity configuration takes a JSON value converter and comparer for JsonData.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.LetsEncrypt;

public partial class LetsEncryptConfiguration : ConfigurationDocument, INamed
{
    /// <summary>
    /// Created with the object, so a new configuration can read and write its properties at once.
    /// </summary>
    JsonData Json { get; } = new();

    public LetsEncryptConfiguration()
        : base(SingletonId)
    {
        // This default is written through to Json, so a new configuration reports port 443, the
        // standard HTTPS port, until it is changed.
        HttpsPort = 443;
    }


    [NotMapped]
    public bool Enabled
    {
        get => Json.Enabled;
        set => Json.Enabled = value;
    }

    [NotMapped]
    public string? RegistrationEmailAddress
    {
        get => Json.RegistrationEmailAddress;
        set => Json.RegistrationEmailAddress = value;
    }

    [NotMapped]
    public string? DnsName
    {
        get => Json.DnsName;
        set => Json.DnsName = value;
    }

    [NotMapped]
    public int HttpsPort
    {
        get => Json.HttpsPort;
        set => Json.HttpsPort = value;
    }

    [NotMapped]
    public string? IPAddress
    {
        get => Json.IPAddress;
        set => Json.IPAddress = value;
    }

    [NotMapped]
    public string? Path
    {
        get => Json.Path;
        set => Json.Path = value;
    }

    [NotMapped]
    public bool AcceptLetsEncryptTermsOfService
    {
        get => Json.AcceptLetsEncryptTermsOfService;
        set => Json.AcceptLetsEncryptTermsOfService = value;
    }

    [NotMapped]
    public SensitiveString AccountKeyPem
    {
        get => Json.AccountKeyPem;
        set => Json.AccountKeyPem = value;
    }

    [NotMapped]
    public DateTime? LastRenewDate
    {
        get => Json.LastRenewDate;
        set => Json.LastRenewDate = value;
    }

    [NotMapped]
    public DateTime? CertificateExpiryDate
    {
        get => Json.CertificateExpiryDate;
        set => Json.CertificateExpiryDate = value;
    }

    [NotMapped]
    public string? CertificateThumbprint
    {
        get => Json.CertificateThumbprint;
        set => Json.CertificateThumbprint = value;
    }

    /// <summary>
    /// Always LetsEncryptConfiguration, fixed inside JsonData, with no setter to change it.
    /// </summary>
    [NotMapped]
    public string Name => Json.Name;

    /// <summary>
    /// Passed to the base constructor, so every instance built here has the same id.
    /// </summary>
    public static string SingletonId = "letsencrypt";

    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public sealed partial class JsonData : IDeepCloneable<JsonData>, IEquatable<JsonData>
    {
        public string Name => "LetsEncryptConfiguration";
        public bool Enabled { get; set; }
        public string? RegistrationEmailAddress { get; set; }
        public string? DnsName { get; set; }
        public int HttpsPort { get; set; }
        public string? IPAddress { get; set; }
        public string? Path { get; set; }
        public bool AcceptLetsEncryptTermsOfService { get; set; }
        public SensitiveString? AccountKeyPem { get; set; }
        public DateTime? LastRenewDate { get; set; }
        public DateTime? CertificateExpiryDate { get; set; }
        public string? CertificateThumbprint { get; set; }
    }
}

/// <summary>
/// Adds no mapping of its own; it only passes the JsonData JSON converter and comparer to
/// ConfigurationEntityTypeConfiguration.
/// </summary>
class LetsEncryptConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<LetsEncryptConfiguration, LetsEncryptConfiguration.JsonData>
{
    public LetsEncryptConfigurationEntityTypeConfiguration(
        JsonValueConverter<LetsEncryptConfiguration.JsonData> converter,
        JsonValueComparer<LetsEncryptConfiguration.JsonData> comparer)
        : base(converter, comparer)
    {
    }
}
