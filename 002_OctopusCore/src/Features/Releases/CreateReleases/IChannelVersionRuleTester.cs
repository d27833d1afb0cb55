/*
 * Declares an async test of a package version against a channel version rule, within a space and
 * feed, using a mediator that the caller passes in.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Releases.CreateReleases;

public interface IChannelVersionRuleTester
{
    Task<ChannelVersionRuleTestResult> Test(IMediator mediator, ChannelVersionRuleResource rule, SpaceId spaceId, string packageVersion, string feedId, CancellationToken cancellationToken);
}
