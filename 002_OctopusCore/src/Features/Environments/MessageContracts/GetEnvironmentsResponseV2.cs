/*
 * Wraps a paginated collection of environment resources as a response. Because the collection is
 * typed to the base resource, one page can mix static, parent and ephemeral entries.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Environments.MessageContracts
{
    public class GetEnvironmentsResponseV2 : IResponse
    {
        public GetEnvironmentsResponseV2(PaginatedCollection<BaseEnvironmentV2Resource> environments)
        {
            Environments = environments;
        }

        protected GetEnvironmentsResponseV2()
        {
        }

        [Required]
        public PaginatedCollection<BaseEnvironmentV2Resource> Environments { get; set; }
    }
}
