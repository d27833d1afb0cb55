/*
 * Wraps the default retention resource as a message contract. The public constructor sets it, and
 * the protected one leaves it null until it is assigned.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts;

/// <summary>
/// The server-wide default retention.
/// </summary>
[MessageContract]
public class GetRetentionDefaultConfigurationResponse
{
    protected GetRetentionDefaultConfigurationResponse()
    {
    }

    public GetRetentionDefaultConfigurationResponse(RetentionDefaultConfigurationResource resource)
    {
        Resource = resource;
    }

    [Required]
    public RetentionDefaultConfigurationResource Resource { get; set; } = default!;
}
