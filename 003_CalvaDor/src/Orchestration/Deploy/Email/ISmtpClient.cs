/*
 * Sends a mail message using the given SMTP configuration.
 */
using System.Net.Mail;
using Octopus.Core.Model.Smtp;

namespace CalvaDor.Orchestration.Deploy.Email
{
    public interface ISmtpClient
    {
        void Send(SmtpConfiguration configuration, MailMessage message);
    }
}
