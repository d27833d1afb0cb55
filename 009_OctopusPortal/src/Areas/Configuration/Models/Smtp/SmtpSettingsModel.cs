/*
 * Holds the SMTP settings form: the server fields, plus two form-only inputs that control saving.
 */
using Octopus.Core.Model.Security;

namespace Octopus.Portal.Areas.Configuration.Models.Smtp
{
    public class SmtpSettingsModel
    {
        /// <summary>
        /// Gates whether ChangeSmtpSettingsCommand overwrites the stored password.
        /// </summary>
        public bool ChangeCredentials { get; set; }
        /// <summary>
        /// A blank value means ChangeSmtpSettingsCommand creates no test task.
        /// </summary>
        public string SendTestTo { get; set; }

        /// <summary>
        /// Derived only from the login, not the password.
        /// </summary>
        public bool HasCredentials { get { return !string.IsNullOrWhiteSpace(this.SmtpLogin); } }

        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string SendEmailFrom { get; set; }
        public string SmtpLogin { get; set; }
        public string SmtpPassword { get; set; }
        public bool EnableSsl { get; set; }
    }
}
