/*
 * Holds the SMTP configuration resource as it stands after a modify command; the Required
 * attribute makes DataAnnotations validation reject the response when that resource is null.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.SmtpConfiguration;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Smtp.MessageContracts
{
    [MessageContract]
    public class ModifySmtpConfigurationResponse
    {
        [Required]
        public SmtpConfigurationResource SmtpConfiguration { get; set; }

        public ModifySmtpConfigurationResponse(SmtpConfigurationResource smtpConfiguration )
        {
            SmtpConfiguration = smtpConfiguration;
        }

        protected ModifySmtpConfigurationResponse()
        {}
    }
}
