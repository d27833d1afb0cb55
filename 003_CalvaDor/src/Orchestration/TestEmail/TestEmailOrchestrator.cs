/*
 * Sends one plain-text test email to a given address using the stored SMTP configuration. The
 * configuration is loaded in a short-lived session, and its settings are logged at verbose level.
 * A message is built from the configured sender, then handed to the injected SMTP client. Success
 * is reported only after the send call returns, so an exception from loading, address parsing or
 * sending stops the activity before it succeeds.
 */
using System.ComponentModel;
using System.Net.Mail;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.TestEmail;
using Octopus.Platform.Deployment.Server.Email;
using Octopus.Platform.Documents.Model.Smtp;
using Pipefish;
using Raven.Client;

namespace CalvaDor.Orchestration.TestEmail
{
    [Description("Send Test Email")]
    public class TestEmailOrchestrator : TransientActor, ICreatedBy<StartEmailTestCommand>, IReceive<StartEmailTestCommand>
    {
        private readonly IDocumentStore documentStore;
        readonly ISmtpClient client;
        readonly ISupervisedActivity supervised;

        public TestEmailOrchestrator(IDocumentStore documentStore,  ISmtpClient client)
        {
            this.documentStore = documentStore;
            this.client = client;
            supervised = RegisterAspect<SupervisedActivity>();
        }

        public void Receive(StartEmailTestCommand command)
        {
            supervised.Activity.Verbose("Loading the SMTP server configuration");
            var config = GetConfiguration();

           
            // Logging each setting before the send means the activity log records which server and
            // sender were used, even when the send throws.
            supervised.Activity.Verbose("SMTP host: " + config.SmtpHost);
            supervised.Activity.Verbose("SMTP port: " + config.SmtpPort);
            supervised.Activity.Verbose("SSL enabled: " + config.EnableSsl);
            supervised.Activity.Verbose("SMTP login: " + config.SmtpLogin);
            supervised.Activity.Verbose("From: " + config.SendEmailFrom);
            supervised.Activity.Verbose("Creating the test email message");

            var message = CreateMessage(config, command.SendToEmail);

            supervised.Activity.Info("Sending test email...");
            client.Send(config, message);
            // This line runs only if the client returned without throwing.
            supervised.SucceedWithInfo("Email sent!");
        }

        MailMessage CreateMessage(SmtpConfiguration smtp, string to)
        {
            var subject = "Octopus Deploy email test";
            supervised.Activity.Verbose("The email subject is: " + subject);
            // The MailAddress constructor throws if SendEmailFrom is null, empty or badly formed,
            // so nothing is sent in that case.
            var fromAddress = new MailAddress(smtp.SendEmailFrom);
            supervised.Activity.Verbose("The email is to: " + to);
            var message = new MailMessage
            {
                From = fromAddress,
                Subject = subject,
                Body = "Hello, this is a test email from your Octopus Deploy server.",
                IsBodyHtml = false
            };

            // MailAddressCollection.Add parses the string and accepts several comma-separated
            // addresses, so one argument can name more than one recipient.
            message.To.Add(to);
            return message;
        }

        SmtpConfiguration GetConfiguration()
        {
            // The session is disposed as soon as Load returns, and the returned configuration
            // object is then used outside it.
            using (var session = documentStore.SafeOpenSession())
            {
                return session.Load<SmtpConfiguration>(SmtpConfiguration.SingletonId);
            }
        }
    }
}
