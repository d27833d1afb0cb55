/*
 * Holds the single SMTP settings document. The connection fields and the credential object live in
 * the nested JsonData. The outer class exposes them through pass-through properties with private
 * setters, so every change goes through the Change and Clear methods. ChangeConnection validates
 * and replaces all connection fields together, ClearConnection resets them, and IsConfigured
 * reports whether host, sender and a positive port are all present. Credentials are a polymorphic
 * SmtpCredentialDetails: an existing username/password object is edited in place, while the OAuth
 * variants always get a new object.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;
using Octopus.Core.Model.SmtpCredentials;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Smtp;

[DisplayName("SMTP Configuration")]
public partial class SmtpConfiguration : ConfigurationDocument, INamed
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public sealed partial class JsonData : IDeepCloneable<JsonData>, IEquatable<JsonData>
    {
        public string Name => "SMTP Configuration";
        public string SmtpHost { get; set; } = default!;
        public SmtpPort SmtpPort { get; set; } = default!;
        public string SendEmailFrom { get; set; } = default!;
        public int? Timeout { get; set; }
        public bool EnableSsl { get; set; }

        public SmtpCredentialDetails Credentials { get; set; } = default!;
    }

    /// <summary>
    /// The constructor passes this to the base as the document id, so every instance made with the
    /// parameterless constructor shares the id "smtp".
    /// </summary>
    public static string SingletonId = "smtp";

    /// <summary>
    /// All settings are stored here; the NotMapped properties below only read and write through to
    /// it.
    /// </summary>
    JsonData Json { get; } = new();
    public SmtpConfiguration() : base(SingletonId)
    {
        // Replaces JsonData's null default with port 0, so IsConfigured stays false until a real
        // port is set.
        SmtpPort = Model.Smtp.SmtpPort.Zero;
    }

    public string Name => Json.Name;

    [NotMapped]
    public string? SmtpHost { get => Json.SmtpHost; private set => Json.SmtpHost = value; }

    [NotMapped]
    public SmtpPort SmtpPort { get => Json.SmtpPort; private set => Json.SmtpPort = value; }

    [NotMapped]
    public string? SendEmailFrom { get => Json.SendEmailFrom; private set => Json.SendEmailFrom = value; }

    [NotMapped]
    public int? Timeout { get => Json.Timeout; private set => Json.Timeout = value; }

    [NotMapped]
    public bool EnableSsl { get => Json.EnableSsl; private set => Json.EnableSsl = value; }

    [NotMapped]
    public SmtpCredentialDetails? Credentials { get => Json.Credentials; private set => Json.Credentials = value!; }

    public bool IsConfigured()
    {
        // Port 0, which the constructor and ClearConnection set, counts as unconfigured. A null
        // port gives null > 0, which is false. Credentials are not checked.
        return !string.IsNullOrWhiteSpace(SmtpHost) &&
               !string.IsNullOrWhiteSpace(SendEmailFrom) &&
               SmtpPort?.Value > 0;
    }

    /// <summary>
    /// Credentials are left untouched; ClearCredentials handles those. The port goes back to 0, not
    /// null.
    /// </summary>
    public void ClearConnection()
    {
        SmtpHost = null;
        SmtpPort = Model.Smtp.SmtpPort.Zero;
        SendEmailFrom = null;
        Timeout = null;
        EnableSsl = false;
    }

    public void ChangeConnection(string smtpHost, SmtpPort smtpPort, string sendEmailFrom, int? timeout, bool enableSsl)
    {
        // Every check runs before any assignment, so an invalid argument leaves the current
        // connection unchanged. For timeout, null and 0 pass and -1 throws.
        if (string.IsNullOrWhiteSpace(smtpHost)) throw new ArgumentException("Value cannot be null or whitespace.", nameof(smtpHost));
        if (smtpPort is null) throw new ArgumentNullException(nameof(smtpPort));
        if (timeout.HasValue && timeout.Value < 0) throw new ArgumentOutOfRangeException(nameof(timeout), "Timeout cannot be less than 0");
        if (string.IsNullOrWhiteSpace(sendEmailFrom)) throw new ArgumentException("Value cannot be null or whitespace.", nameof(sendEmailFrom));
        SmtpHost = smtpHost;
        SmtpPort = smtpPort;
        Timeout = timeout;
        SendEmailFrom = sendEmailFrom;
        EnableSsl = enableSsl;
    }

    /// <summary>
    /// If the current credentials are username/password, the username is always overwritten, with
    /// null becoming empty. The password is replaced only by a non-blank NewValue and set to null
    /// when HasValue is false; otherwise it is kept. For example, NewValue "   " with HasValue true
    /// keeps the old password, and a null password argument also keeps it. Any other current type,
    /// or none, is swapped for a new username/password object.
    /// </summary>
    public void ChangeCredentials(string? username, SensitiveValue password)
    {
        if (Credentials is UsernamePasswordSmtpCredentialDetails usernamePasswordCredentials)
        {
            usernamePasswordCredentials.Username = username ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(password?.NewValue))
            {
                usernamePasswordCredentials.Password = password.NewValue!.ToSensitiveString();
            }
            else if (password?.HasValue == false)
            {
                usernamePasswordCredentials.Password = null;
            }
        }
        else
        {
            // A null password or null NewValue becomes an empty sensitive string, because the
            // details constructor rejects null.
            var newPassword = password?.NewValue?.ToSensitiveString() ?? string.Empty.ToSensitiveString();
            var credentials = new UsernamePasswordSmtpCredentialDetails(username ?? string.Empty, newPassword);
            Credentials = credentials;
        }
    }

    /// <summary>
    /// Replaces any existing credentials, including a username/password pair; the details
    /// constructor checks that both arguments are non-blank.
    /// </summary>
    public void ChangeGoogleOAuthCredentials(string audience, string serviceAccount)
    {
        var googleDetails = new GoogleOAuthSmtpCredentialDetails(audience, serviceAccount);
        Credentials = googleDetails;
    }

    public void ChangeAzureOAuthCredentials(string audience, string scopes, string clientId, string tenantId)
    {
        var azureDetails = new AzureOAuthSmtpCredentialDetails(audience, scopes, clientId, tenantId);
        Credentials = azureDetails;
    }

    public void ClearCredentials()
    {
        // Stores null in JsonData; the null-forgiving operator only silences the non-nullable
        // property type.
        Credentials = null!;
    }
}
