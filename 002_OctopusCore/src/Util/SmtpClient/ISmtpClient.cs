/*
 * Sends a System.Net.Mail message asynchronously under the given SMTP configuration, cancellable
 * by token.
 */
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Smtp;

namespace Octopus.Core.Util.SmtpClient
{
    public interface ISmtpClient
    {
        Task Send(SmtpConfiguration configuration, MailMessage message, CancellationToken token);
    }
}
