/*
 * Empty response to a DeleteFeedCommand; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Feeds.MessageContracts;

[MessageContract]
public class DeleteFeedResponse
{
}
