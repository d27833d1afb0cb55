/*
 * Fills the SMTP form model from the stored configuration.
 */
using Octopus.Core.Model;

namespace Octopus.Portal.Areas.Configuration.Models.Smtp
{
    public class SmtpSettingsModelBuilder
    {
        public SmtpSettingsModel CreateFrom(SmtpConfiguration configuration)
        {
            // ChangeCredentials and SendTestTo are not set, so they keep their defaults of false
            // and null.
            return new SmtpSettingsModel
                       {
                           SmtpHost = configuration.SmtpHost,
                           SmtpPort = configuration.SmtpPort,
                           SendEmailFrom = configuration.SendEmailFrom,
                           SmtpLogin = configuration.SmtpLogin,
                           SmtpPassword = (string)configuration.SmtpPassword,
                           EnableSsl = configuration.EnableSsl
                       };
        }
    }
}
