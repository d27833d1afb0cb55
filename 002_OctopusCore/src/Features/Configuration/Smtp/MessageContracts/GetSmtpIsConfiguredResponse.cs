/*
 * Holds the resource that says whether SMTP is configured; the Required attribute makes
 * DataAnnotations validation reject the response when that resource is null.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Smtp.MessageContracts
{
    [MessageContract]
    public class GetSmtpIsConfiguredResponse
    {
        [Required]
        public SmtpIsConfiguredResource SmtpIsConfigured { get; set; }
        public GetSmtpIsConfiguredResponse(SmtpIsConfiguredResource smtpIsConfigured)
        {
            SmtpIsConfigured = smtpIsConfigured;
        }

        protected GetSmtpIsConfiguredResponse()
        {}
    }
}
