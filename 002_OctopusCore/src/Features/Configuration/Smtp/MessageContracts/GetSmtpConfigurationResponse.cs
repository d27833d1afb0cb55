/*
 * Holds the SMTP configuration resource returned for a get request; the Required attribute makes
 * DataAnnotations validation reject the response when that resource is null.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.SmtpConfiguration;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Smtp.MessageContracts
{
    [MessageContract]
    public class GetSmtpConfigurationResponse
    {
        [Required]
        public SmtpConfigurationResource SmtpConfiguration { get; set; }

        public GetSmtpConfigurationResponse(SmtpConfigurationResource smtpConfiguration)
        {
            SmtpConfiguration = smtpConfiguration;
        }

        protected GetSmtpConfigurationResponse()
        {}
    }
}
