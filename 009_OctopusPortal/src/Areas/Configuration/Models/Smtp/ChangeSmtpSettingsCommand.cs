/*
 * Applies the posted SMTP form to the single stored SmtpConfiguration. It can also queue a test
 * email task. Both are stored, and one SaveChanges commits them together. The test task id goes
 * back to the caller through an out parameter.
 */
using System;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Models.Smtp
{
    public class ChangeSmtpSettingsCommand
    {
        readonly IDocumentSession session;

        public ChangeSmtpSettingsCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(SmtpSettingsModel model, out string testTaskId)
        {
            // The configuration lives under the fixed SmtpConfiguration.SingletonId and is updated
            // in place rather than created.
            var existing = session.Load<SmtpConfiguration>(SmtpConfiguration.SingletonId);

            existing.SmtpHost = model.SmtpHost;
            existing.SmtpPort = model.SmtpPort;
            existing.SendEmailFrom = model.SendEmailFrom;
            existing.SmtpLogin = model.SmtpLogin;
            // Without ChangeCredentials, the stored password is left as it was, even though the
            // login above is always overwritten.
            if (model.ChangeCredentials)
            {
                // The plain string becomes an EncryptedValue through the explicit conversion that
                // the cast calls.
                existing.SmtpPassword = (EncryptedValue)model.SmtpPassword;
            }
            existing.EnableSsl = model.EnableSsl;

            if (!string.IsNullOrWhiteSpace(model.SendTestTo))
            {
                // The recipient address appears in the description and is also passed as an
                // argument.
                var task = new Task("TestEmail", "Send test email to " + model.SendTestTo, model.SendTestTo, DateTimeOffset.UtcNow);
                session.Store(task);
                // RavenDB's Store assigns the id, which is why Id is read after Store.
                testTaskId = task.Id;
            }
            else
                testTaskId = null;

            session.Store(existing);
            session.SaveChanges();
        }
    }
}
