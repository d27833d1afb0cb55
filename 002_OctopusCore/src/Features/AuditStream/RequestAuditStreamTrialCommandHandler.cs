/*
 * Handles a trial request by passing a fixed trial link and the audit stream feature id to
 * ITrialRequester, then returns an empty response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.AuditStream.License;
using Octopus.Core.Features.AuditStream.MessageContracts;
using Octopus.Core.Features.FeatureTrial;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.AuditStream
{
    public class RequestAuditStreamTrialCommandHandler : IHandleCommand<RequestAuditStreamTrialCommand, RequestAuditStreamTrialResponse>
    {
        readonly ITrialRequester trialRequester;

        public RequestAuditStreamTrialCommandHandler(ITrialRequester trialRequester)
        {
            this.trialRequester = trialRequester;
        }

        public async Task<RequestAuditStreamTrialResponse> Handle(RequestAuditStreamTrialCommand command, CancellationToken cancellationToken)
        {
            // The same feature id value used for licensing names the trial, so a granted trial
            // matches AuditStreamLicenseFeature.
            await trialRequester.RequestTrial("https://links.vendor.example/RequestAuditStreamEnterpriseTrial", AuditStreamLicenseFeature.LicenseFeatureId.Value, cancellationToken);
            return new RequestAuditStreamTrialResponse();
        }
    }
}
