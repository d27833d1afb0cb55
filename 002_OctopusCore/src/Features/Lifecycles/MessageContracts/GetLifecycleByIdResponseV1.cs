/*
 * Wraps the lifecycle resource returned for a by-id request; the protected constructor serves the
 * serializer and the public one sets the required Lifecycle.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    [MessageContract]
    public class GetLifecycleByIdResponseV1
    {
        protected GetLifecycleByIdResponseV1() { }

        public GetLifecycleByIdResponseV1(LifecycleResource lifecycle)
        {
            Lifecycle = lifecycle;
        }

        [Required]
        public LifecycleResource Lifecycle { get; set; }
    }
}
