/*
 * Runs the TestEmail task: reads the stored SMTP settings, logs them with the password masked, and
 * sends a fixed plain-text message from the configured sender to the address in the task
 * arguments. The configuration is loaded in its own read transaction, and that transaction is
 * disposed before sending starts, so no database work is held open during the SMTP call.
 */
using System.Net.Mail;
using System.Threading;
using Nevermore;
using Octopus.Core;
using Octopus.Core.Model.Smtp;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Deploy.Email;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Security.Masking;
using Octopus.Core.Tasks;

namespace CalvaDor.Orchestration.Email
{
    [TaskController("TestEmail", typeof(EmailTestTaskArguments))]
    public class EmailTestTaskController : ITaskController
    {
        readonly EmailTestTaskArguments arguments;
        readonly IRelationalStore store;
        readonly ISmtpClient client;
        readonly ILog log = Log.Octopus();

        public EmailTestTaskController(EmailTestTaskArguments arguments, IRelationalStore store, ISmtpClient client)
        {
            this.arguments = arguments;
            this.store = store;
            this.client = client;
        }

        public void Execute()
        {
            var config = GetConfiguration();

            log.Verbose("SMTP host: " + config.SmtpHost);
            log.Verbose("SMTP port: " + config.SmtpPort);
            log.Verbose("SSL enabled: " + config.EnableSsl);
            log.Verbose("SMTP login: " + config.SmtpLogin);
            // A null password logs as an empty value; any other value, even an empty one, logs
            // only the mask.
            log.Verbose("SMTP password: " + (config.SmtpPassword == null ? "" : SensitiveDataMask.Mask));
            log.Verbose("From: " + config.SendEmailFrom);

            var message = CreateMessage(config, arguments.EmailAddress);
            log.Verbose("To: " + arguments.EmailAddress);

            log.Info("Sending test email...");
            client.Send(config, message);
            log.Info("Email sent.");
        }

        public ThreadPriority ExecutionPriority => ThreadPriority.Normal;

        /// <summary>
        /// MailAddress throws if the configured sender is null, empty or not a valid address, so a
        /// missing From setting fails the task here, before anything is sent.
        /// </summary>
        MailMessage CreateMessage(SmtpConfiguration smtp, string to)
        {
            return new MailMessage
            {
                From = new MailAddress(smtp.SendEmailFrom),
                Subject = "BraleLor email test",
                Body = "Hello, this is a test email from your BraleLor server.",
                IsBodyHtml = false,
                To = { to }
            };
        }

        SmtpConfiguration GetConfiguration()
        {
            using (var transaction = store.BeginTransaction(RetriableOperation.Read, nameof(EmailTestTaskController)))
            {
                return transaction.Load<SmtpConfiguration>(SmtpConfiguration.SingletonId);
            }
        }
    }
}
