/*
 * Response contract holding a server task's raw contents as text, plus a suggested file name for
 * saving it.
 */
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.ServerTasks.MessageContracts;

public class GetServerTaskRawResponse : IResponse
{
    protected GetServerTaskRawResponse()
    {
    }

    public GetServerTaskRawResponse(string contents, string preferredFileName)
        : this()
    {
        Contents = contents;
        PreferredFileName = preferredFileName;
    }

    /// <summary>
    /// An empty string passes validation here, but null does not.
    /// </summary>
    [Required(AllowEmptyStrings = true)]
    public string Contents { get; set; }

    [Required]
    public string PreferredFileName { get; set; }
}
