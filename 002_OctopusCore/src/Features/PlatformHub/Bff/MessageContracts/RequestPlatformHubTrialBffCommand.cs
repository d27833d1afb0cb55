/*
 * The command and the response both carry no data, so sending the command is itself the trial
 * request.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.PlatformHub.Bff.MessageContracts;

[MessageContract]
public class RequestPlatformHubTrialBffCommand : ICommand<RequestPlatformHubTrialBffCommand,  RequestPlatformHubTrialBffResponse>
{
}

[MessageContract]
public class RequestPlatformHubTrialBffResponse
{
}
