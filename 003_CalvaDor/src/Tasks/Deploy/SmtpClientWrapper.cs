/*
 * Implements ISmtpClient over System.Net.Mail. Each Send builds a new SmtpClient from the
 * configuration it is given and returns the task from SendTaskAsync. Nothing is cached between
 * sends, so a settings change applies to the next message.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using Octopus.Core.Model;

namespace CalvaDor.Tasks.Deploy
{
    public class SmtpClientWrapper : ISmtpClient
    {
        public Task Send(SmtpConfiguration smtp, MailMessage message)
        {
            var client = CreateSmtpClient(smtp);
            return client.SendTaskAsync(message);
        }

        public SmtpClient CreateSmtpClient(SmtpConfiguration configuration)
        {
            // A blank host, or a port of zero or less, throws InvalidOperationException before any
            // client is created.
            if (string.IsNullOrWhiteSpace(configuration.SmtpHost) ||
                (configuration.SmtpPort <= 0))
                throw new
                    InvalidOperationException("Your SMTP server settings have not been configured. An Octopus Administrator will need to configure them in the Configuration->SMTP tab.");

            var client = new SmtpClient(configuration.SmtpHost, configuration.SmtpPort);
            {
                client.EnableSsl = configuration.EnableSsl;
                // Credentials are set only when a login is given. The stored password is converted
                // to plain text only at this point.
                if (!String.IsNullOrWhiteSpace(configuration.SmtpLogin))
                {
                    client.Credentials = new NetworkCredential(configuration.SmtpLogin, configuration.SmtpPassword.PlainText());
                }
            }

            return client;
        }
    }
}
