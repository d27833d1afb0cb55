/*
 * System-scoped search request that carries no space and reuses SearchActionTemplatesResponseV2.
 * It can narrow results by type and include process templates.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class SearchSystemActionTemplatesRequestV2 : IRequest<SearchSystemActionTemplatesRequestV2, SearchActionTemplatesResponseV2>, ISystemScoped
{
    [Optional]
    public string? Type { get; set; }
    
    /// <summary>
    /// Defaults to false when not sent.
    /// </summary>
    [Optional]
    public bool IncludeProcessTemplates { get; set; }
}
