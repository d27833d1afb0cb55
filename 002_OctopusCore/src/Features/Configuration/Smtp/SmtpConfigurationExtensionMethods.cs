/*
 * Maps a stored SMTP configuration to its API resource. Connection fields are copied, and self and
 * IsConfigured links are resolved from the system SMTP routes. Credential details become the
 * resource class that matches their runtime type.
 */
using Octopus.Core.Model.Smtp;
using Octopus.Core.Resources.SmtpConfiguration;
using Octopus.Core.Util;
using Octopus.Core.Model.SmtpCredentials;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Smtp
{
    public static class SmtpConfigurationExtensionMethods
    {
        public static SmtpConfigurationResource ToSmtpConfigurationResource(this SmtpConfiguration source)
        {
            // Both links resolve from route templates with an empty parameter object, so they need
            // no values from the configuration.
            var routes = Route.Api.ForSystem().SmtpConfiguration;
            var resource = new SmtpConfigurationResource
            {
                Id = source.Id,
                SmtpHost = source.SmtpHost,
                SmtpPort = source.SmtpPort,
                EnableSsl = source.EnableSsl,
                Timeout = source.Timeout,
                SendEmailFrom = source.SendEmailFrom,
                Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Template, new { }))
                    .Add("IsConfigured", UrlTemplate.Resolve(routes.IsConfigured, new { }))
            };

            // With no credentials, or credentials of a type not listed below, Details stays unset.
            if (source.Credentials != null)
            {
                switch (source.Credentials)
                {
                    // Each case sets CredentialType to match the resource class it builds, the
                    // same pairing the modify handler requires when these details come back in a
                    // command.
                    case AzureOAuthSmtpCredentialDetails azure:
                        resource.Details = new AzureSmtpConfigurationResource
                        {
                            AzureAudience = azure.Audience,
                            AzureScopes = azure.Scopes,
                            AzureClientId = azure.ClientId,
                            AzureTenantId = azure.TenantId,
                            CredentialType = SmtpCredentialType.AzureOAuth
                        };
                        break;

                    case GoogleOAuthSmtpCredentialDetails google:
                        resource.Details = new GoogleSmtpConfigurationResource()
                        {
                            GoogleAudience = google.Audience,
                            GoogleServiceAccount = google.ServiceAccount,
                            CredentialType = SmtpCredentialType.GoogleOAuth
                        };
                        break;

                    case UsernamePasswordSmtpCredentialDetails username:
                        // The password is wrapped with ToSensitiveValue before it is placed on the
                        // resource, while every other credential field is copied directly.
                        resource.Details = new UsernamePasswordSmtpConfigurationResource
                        {
                            SmtpLogin = username.Username,
                            SmtpPassword = username.Password.ToSensitiveValue(),
                            CredentialType = SmtpCredentialType.UsernamePassword
                        };
                        break;
                }
            }

            return resource;
        }
    }
}
