/*
 * Holds mail server settings, with the password kept as an EncryptedValue. IsConfigured needs a
 * host and a sender set and a positive port, so port 0 counts as unconfigured, while login and
 * password stay optional.
 */
using System;
using Octopus.Core.Model.Security;

namespace Octopus.Core.Model
{
    public class SmtpConfiguration
    {
        public static string SingletonId = "smtp";

        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string SendEmailFrom { get; set; }
        public string SmtpLogin { get; set; }
        public EncryptedValue SmtpPassword { get; set; }
        public bool EnableSsl { get; set; }

        public bool IsConfigured { get { return !string.IsNullOrWhiteSpace(SmtpHost) && !String.IsNullOrWhiteSpace(SendEmailFrom) && SmtpPort > 0;  } }
    }
}
