/*
 * Response to the details request that adds nothing to the shared detail shape; the public
 * constructor forwards all ten values unchanged to the base class.
 */
using Octopus.Core.StepPackages;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.StepPackages.MessageContracts
{
    [MessageContract]
    public class GetStepPackageDetailsResponse : StepPackageDetailResponseBase
    {
        public GetStepPackageDetailsResponse(string name, string description, string version, bool prerelease, string releaseNotesUrl, ExecutionLocation executionLocation, bool requiresTargetRole, bool canRunInExecutionContainer, LinkCollection links, CloudConnectionType[] targetDiscoveryCloudConnectionTypes) : base(name, description, version, prerelease, releaseNotesUrl, executionLocation, requiresTargetRole, canRunInExecutionContainer, links, targetDiscoveryCloudConnectionTypes)
        {
        }

        /// <summary>
        /// Only subclasses can call this, and it leaves every base property at its default.
        /// </summary>
        protected GetStepPackageDetailsResponse()
        {
        }
    }
}
