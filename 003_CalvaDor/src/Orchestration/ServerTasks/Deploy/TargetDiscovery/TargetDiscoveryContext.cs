/*
 * Pairs a discovery scope with provider authentication details typed as TAuthenticationScope, so
 * that code holding the concrete context gets typed credentials; both properties are set by the
 * constructor and stay settable.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery
{
    public class TargetDiscoveryContext<TAuthenticationScope> : ITargetDiscoveryContext where TAuthenticationScope : ITargetDiscoveryAuthenticationDetails
    {
        public TargetDiscoveryContext(TargetDiscoveryScope scope, TAuthenticationScope authentication)
        {
            Scope = scope;
            Authentication = authentication;
        }

        public TargetDiscoveryScope Scope { get; set; }

        public TAuthenticationScope Authentication { get; set; }
    }
}
