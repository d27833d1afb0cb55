/*
 * Sends a test email. It loads the singleton SMTP configuration and logs each setting. It then
 * builds a fixed plain-text message from the configured sender to the address held in the
 * message's Arguments, and sends it through the SMTP client.
 */
using System.Net.Mail;
using Octopus.Core.Model;
using Octopus.Core.Persistance;
using CalvaDor.Tasks.Deploy;
using Octopus.Shared.Activities;
using Task = System.Threading.Tasks.Task;

namespace CalvaDor.Tasks.TestEmail
{
    public class TestEmailControllerActivity : Activity<TestEmailControllerActivity.Message>
    {
        readonly IUnitOfWorkFactory unitOfWork;
        readonly ISmtpClient client;

        public TestEmailControllerActivity(IUnitOfWorkFactory unitOfWork, ISmtpClient client)
        {
            this.unitOfWork = unitOfWork;
            this.client = client;
        }

        public async override Task Execute(Message message)
        {
            // Overwrites any name given by the caller.
            message.Name = "Send test email";
            
            Log.Debug("Loading the SMTP server configuration");
            var smtp = GetConfiguration();
            Log.Debug("SMTP host: " + smtp.SmtpHost);
            Log.Debug("SMTP port: " + smtp.SmtpPort);
            Log.Debug("SSL enabled: " + smtp.EnableSsl);
            Log.Debug("SMTP login: " + smtp.SmtpLogin);
            Log.Debug("From: " + smtp.SendEmailFrom);

            Log.Debug("Creating the test email message");
            // Arguments carries the recipient; TaskRunner copies the task's stored Arguments into
            // the start message.
            var msg = CreateMessage(smtp, message.Arguments);

            Log.Info("Sending test email...");
            await client.Send(smtp, msg);

            Log.Info("Email sent!");
        }

        private MailMessage CreateMessage(SmtpConfiguration smtp, string to)
        {
            const string subject = "Octopus Deploy email test";
            const string body = "Hello, this is a test email from your Octopus Deploy server.";

            Log.Debug("The email subject is: " + subject);
            Log.Debug("The email is to: " + to);

            var mail = new MailMessage();
            mail.From = new MailAddress(smtp.SendEmailFrom);
            // MailAddressCollection.Add parses the string and accepts a comma-separated list of
            // addresses; a null or empty string throws.
            mail.To.Add(to);
            mail.Subject = subject;
            mail.Body = body;
            mail.IsBodyHtml = false;
            return mail;
        }

        private SmtpConfiguration GetConfiguration()
        {
            SmtpConfiguration config = null;
            // The session is used only to read the single configuration document with its fixed
            // id.
            unitOfWork.InSession(session => config = session.Load<SmtpConfiguration>(SmtpConfiguration.SingletonId));
            return config;
        }

        /// <summary>
        /// Adds nothing to StartControllerMessage; the recipient travels in the inherited
        /// Arguments.
        /// </summary>
        public class Message : StartControllerMessage
        {
            public Message()
            {
            }
        }
    }
}
