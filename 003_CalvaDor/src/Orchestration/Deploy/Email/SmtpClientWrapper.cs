/*
 * Sends a mail message through a new SmtpClient built from the SMTP configuration on each call.
 * The client is disposed as soon as the send returns or throws.
 */
using System;
using System.Net;
using System.Net.Mail;
using Octopus.Core.Model.Smtp;

namespace CalvaDor.Orchestration.Deploy.Email
{
    public class SmtpClientWrapper : ISmtpClient
    {
        public void Send(SmtpConfiguration configuration, MailMessage message)
        {
            using (var smtpClient = CreateSmtpClient(configuration))
            {
                smtpClient.Send(message);
            }
        }

        SmtpClient CreateSmtpClient(SmtpConfiguration configuration)
        {
            // Repeats the configured check but throws InvalidOperationException, not the
            // controlled failure the email handler raises.
            if (!configuration.IsConfigured())
                throw new InvalidOperationException("Your SMTP server settings have not been configured. An Octopus Administrator will need to configure them in the Configuration->SMTP tab.");

            var smtpClient = new SmtpClient(configuration.SmtpHost, configuration.SmtpPort)
            {
                EnableSsl = configuration.EnableSsl
            };

            // Credentials are set only when a login is present, and a null password is sent as an
            // empty string.
            if (!string.IsNullOrWhiteSpace(configuration.SmtpLogin))
            {
                var password = "";
                if (configuration.SmtpPassword != null)
                    password = configuration.SmtpPassword;

                smtpClient.Credentials = new NetworkCredential(configuration.SmtpLogin, password);
            }
            return smtpClient;
        }
    }
}
