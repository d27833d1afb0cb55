/*
 * Returns the lifecycles of a space as an array of LifecycleResource. The array is required but
 * has no default, so the protected constructor leaves it null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;


namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    [MessageContract]
    public class GetAllLifecyclesResponse
    {
        protected GetAllLifecyclesResponse()
        {
        }
        
        public GetAllLifecyclesResponse(LifecycleResource[] lifecycles)
        {
            Lifecycles = lifecycles;
        }

        [Required]
        public LifecycleResource[] Lifecycles { get; set; }
    }
}
