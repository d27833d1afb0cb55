/*
 * Declares sending a mail message with given SMTP settings, returning an awaitable task.
 */
namespace CalvaDor.Tasks.Deploy
{
    using System.Net.Mail;
    using Core.Model;

    public interface ISmtpClient
    {
        System.Threading.Tasks.Task Send(SmtpConfiguration coniguration, MailMessage message);
    }
}
