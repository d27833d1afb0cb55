/*
 * SMTP server settings as a message contract, all optional: host, port limited by Range to
 * 0–65535, sender address, SSL flag, timeout and credentials. Details is declared as the base
 * credential type, whose Google and username/password subclasses sit alongside, and JSON reads and
 * writes it through SmtpCredentialDetailsResourceConverter.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Serialization.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Resources.SmtpConfiguration
{
    [MessageContract]
    public class SmtpConfigurationResource : CalvaDor.MessageContracts.Resource
    {
        [Optional]
        public string SmtpHost { get; set; }

        [Optional]
        [Range(0, 65535)]
        public SmtpPort SmtpPort { get; set; }
        
        [Optional]
        public string SendEmailFrom { get; set; }

        [Optional]
        public bool? EnableSsl { get; set; }

        [Optional]
        public int? Timeout { get; set; }

        [Optional]
        [JsonConverter(typeof(SmtpCredentialDetailsResourceConverter))]
        public SmtpCredentialDetailsResource Details { get; set; }
    }
}
