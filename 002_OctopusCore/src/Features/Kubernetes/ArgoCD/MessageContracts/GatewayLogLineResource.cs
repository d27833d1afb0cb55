/*
 * One timestamped line of gateway log output. Both values are required and have private setters,
 * so after construction only code inside the class can change them.
 */
using System.ComponentModel.DataAnnotations;
using NodaTime;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    [MessageContract]
    public class GatewayLogLineResource
    {
        public GatewayLogLineResource(Instant timestamp, string message)
        {
            Timestamp = timestamp;
            Message = message;
        }

        [Required]
        public Instant Timestamp { get; private set; }

        [Required]
        public string Message { get; private set; }
    }
}
