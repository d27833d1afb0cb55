/*
 * An internal precondition check that also carries a settable SSH remote endpoint facade.
 */
using CalvaDor.Orchestration.Targets.Common;

namespace CalvaDor.Orchestration.Targets.Ssh
{
    interface ISshFacadePreconditionCheck : ITargetPreconditionCheck
    {
        ISshRemoteEndpointFacade SshRemoteEndpointFacade { get; set; }
    }
}
