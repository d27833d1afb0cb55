/*
 * Describes a full replacement of the SMTP settings. Every field is optional, and Validate
 * enforces the rules that tie the fields together. A host makes port, sender and SSL flag
 * mandatory, and a port or sender without a host is refused. Credential details are checked per
 * resource type, for the Google and Azure types only.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.SmtpCredentials;
using Octopus.Core.Resources.SmtpConfiguration;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Configuration.Smtp.MessageContracts
{
    [MessageContract]
    public class ModifySmtpConfigurationCommand : ICommand<ModifySmtpConfigurationCommand, ModifySmtpConfigurationResponse>, IValidatableObject, ISystemScoped
    {
        [Optional]
        public string SmtpHost { get; set; }

        /// <summary>
        /// The attribute allows 0, but Validate rejects 0 or a missing port whenever a host is set.
        /// </summary>
        [Optional]
        [Range(0, 65535)]
        public int? SmtpPort { get; set; }

        [Optional]
        public string SendEmailFrom { get; set; }

        [Optional]
        public bool? EnableSsl { get; set; }

        /// <summary>
        /// No rule in this class checks the timeout; the handler passes it on as given, including
        /// null.
        /// </summary>
        [Optional]
        public int? Timeout { get; set; }

        [Optional]
        public SmtpCredentialDetailsResource Details { get; set; }

        /// <summary>
        /// Written as an iterator, so each failed rule yields its own result and one command can
        /// report several errors; for example, host "smtp" with no port, sender or SSL flag yields
        /// three.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            if (!string.IsNullOrWhiteSpace(SmtpHost))
            {
                if (SmtpPort.GetValueOrDefault() <= 0)
                {
                    yield return new ValidationResult("'Smtp Port' must be greater than '0'.");
                }

                if (string.IsNullOrWhiteSpace(SendEmailFrom))
                {
                    yield return new ValidationResult("'Send Email From' must not be empty.");
                }

                if (EnableSsl == null)
                {
                    yield return new ValidationResult("'EnableSsl' required if SMTP host is specified.");
                }
            }
            else if (SmtpPort > 0 || !string.IsNullOrWhiteSpace(SendEmailFrom))
            {
                yield return new ValidationResult("'Smtp Host' must be given if connection details are specified.");
            }

            if (Details != null)
            {
                // Username and password details, and any other detail type, pass with no checks
                // here.
                switch (Details)
                {
                    case GoogleSmtpConfigurationResource google:
                        // Only an audience without a service account fails; with both blank,
                        // validation passes, but the handler then clears the credentials.
                        if (!string.IsNullOrWhiteSpace(google.GoogleAudience) && string.IsNullOrWhiteSpace(google.GoogleServiceAccount))
                        {
                            yield return new ValidationResult("'ServiceAccount' must be given if Audience is given.");
                        }

                        break;

                    case AzureSmtpConfigurationResource azure:
                        // Audience and tenant are checked only when a client ID is given; a blank
                        // client ID passes validation, but the handler then clears the
                        // credentials.
                        if (!string.IsNullOrWhiteSpace(azure.AzureClientId))
                        {
                            if (string.IsNullOrWhiteSpace(azure.AzureAudience))
                            {
                                yield return new ValidationResult("'Azure Audience' must be given if Client ID is given.");
                            }

                            if (string.IsNullOrWhiteSpace(azure.AzureTenantId))
                            {
                                yield return new ValidationResult("'Azure Tenant ID' must be given if Client ID is given.");
                            }

                        }
                        break;
                }
            }
        }
    }
}
