/*
 * Response holding one page of lifecycle resources typed to the abstract base, so progression and
 * ephemeral-environment lifecycles can share a page.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Lifecycles.MessageContracts;

public class GetLifecyclesResponseV2 : IResponse
{
    protected GetLifecyclesResponseV2()
    {
    }

    public GetLifecyclesResponseV2(PaginatedCollection<LifecycleResourceBaseV2> lifecycles)
    {
        Lifecycles = lifecycles;
    }

    [Required]
    public PaginatedCollection<LifecycleResourceBaseV2> Lifecycles { get; set; }
}
