/*
 * Replaces the stored SMTP configuration with the values in a modify command. The singleton
 * document is loaded, and its connection is cleared or changed depending on whether a host is
 * given. Its credentials are then replaced or cleared, and the updated document is written back
 * and returned as a resource. Credentials are handled apart from the connection, so a blank host
 * does not by itself clear credentials.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.Smtp;
using Octopus.Core.Features.Configuration.Smtp.MessageContracts;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.SmtpCredentials;
using Octopus.Core.Persistence;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Resources.SmtpConfiguration;

namespace Octopus.Core.Features.Configuration.Smtp
{
    public class ModifySmtpConfigurationCommandHandler : IHandleCommand<ModifySmtpConfigurationCommand, ModifySmtpConfigurationResponse>
    {
        readonly IDocumentStore<SmtpConfiguration, string> documentStore;

        public ModifySmtpConfigurationCommandHandler(IDocumentStore<SmtpConfiguration, string> documentStore)
        {
            this.documentStore = documentStore;
        }

        public async Task<ModifySmtpConfigurationResponse> Handle(ModifySmtpConfigurationCommand command, CancellationToken cancellationToken)
        {
            var smtpConfiguration = await documentStore.GetAsync(SmtpConfiguration.SingletonId, cancellationToken);

            // A blank host clears the connection. Otherwise the casts of port and SSL flag assume
            // the command passed Validate, which requires both when a host is set.
            if (string.IsNullOrWhiteSpace(command.SmtpHost))
                smtpConfiguration.ClearConnection();
            else 
                smtpConfiguration.ChangeConnection(command.SmtpHost, SmtpPort.FromPort((int)command.SmtpPort), command.SendEmailFrom, command.Timeout, (bool)command.EnableSsl);

            UpdateCredentials(smtpConfiguration, command);

            await documentStore.Update(smtpConfiguration, cancellationToken);
            return new ModifySmtpConfigurationResponse(smtpConfiguration.ToSmtpConfigurationResource()); 
        }

        /// <summary>
        /// Credentials are set only when the resource's runtime type, its declared CredentialType
        /// and its required fields all agree; any mismatch falls to default and clears them. For
        /// example, a Google resource declaring AzureOAuth, or one with a blank audience, ends with
        /// no credentials.
        /// </summary>
        static void UpdateCredentials(SmtpConfiguration smtpConfiguration, ModifySmtpConfigurationCommand command)
        {
            if (command.Details == null)
            {
                smtpConfiguration.ClearCredentials();
                return;
            }

            var type = command.Details.CredentialType;
            switch (command.Details)
            {
                // Login and password are passed as given; unlike the OAuth cases, neither is
                // checked for blanks.
                case UsernamePasswordSmtpConfigurationResource username when type == SmtpCredentialType.UsernamePassword:
                    smtpConfiguration.ChangeCredentials(username.SmtpLogin, username.SmtpPassword);
                    break;

                case GoogleSmtpConfigurationResource google when type == SmtpCredentialType.GoogleOAuth && !string.IsNullOrWhiteSpace(google.GoogleAudience) && !string.IsNullOrWhiteSpace(google.GoogleServiceAccount):
                    smtpConfiguration.ChangeGoogleOAuthCredentials(google.GoogleAudience, google.GoogleServiceAccount);
                    break;

                case AzureSmtpConfigurationResource azure when type == SmtpCredentialType.AzureOAuth && !string.IsNullOrWhiteSpace(azure.AzureAudience) && !string.IsNullOrWhiteSpace(azure.AzureClientId) && !string.IsNullOrWhiteSpace(azure.AzureTenantId):
                    smtpConfiguration.ChangeAzureOAuthCredentials(azure.AzureAudience, azure.AzureScopes, azure.AzureClientId, azure.AzureTenantId);
                    break;

                default:
                    smtpConfiguration.ClearCredentials();
                    break;
            }
        }
    }
}
