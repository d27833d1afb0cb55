/*
 * Answers a GetFeedStatsRequest with a BuiltInFeedStatsResource, which is passed to the public
 * constructor and marked as required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Feeds.MessageContracts;

[MessageContract]
public class GetFeedStatsResponse
{
    protected GetFeedStatsResponse()
    {
    }

    public GetFeedStatsResponse(BuiltInFeedStatsResource builtInFeedStats)
    {
        BuiltInFeedStats = builtInFeedStats;
    }

    [Required]
    public BuiltInFeedStatsResource BuiltInFeedStats { get; set; }
}
