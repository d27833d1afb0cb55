/*
 * Message contract telling whether SMTP is configured; the constructor sets the flag.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class SmtpIsConfiguredResource : Resource
    {
        public SmtpIsConfiguredResource(bool isConfigured)
        {
            IsConfigured = isConfigured;
        }
        
        public bool IsConfigured { get; set; }
    }
}
