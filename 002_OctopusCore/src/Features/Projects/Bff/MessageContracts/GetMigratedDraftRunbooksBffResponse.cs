/*
 * Response naming one folder and a read-only list of runbook names, both taken from the primary
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetMigratedDraftRunbooksBffResponse(
    string draftRunbookFolder,
    IReadOnlyList<string> draftRunbookNames)
{
    [Required]
    public string DraftRunbookFolder { get; set; } = draftRunbookFolder;

    /// <summary>
    /// IReadOnlyList offers no add or remove, but the setter lets the whole list be swapped.
    /// </summary>
    [Required]
    public IReadOnlyList<string> DraftRunbookNames { get; set; } = draftRunbookNames;
}
