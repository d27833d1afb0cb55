/*
 * Base for the Calamari preconditions. Subclasses supply the check script and the resolution,
 * while the service message name, the retry limit and the resolution messages are shared.
 */
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Precondition
{
    public  abstract class CalamariTargetPreconditionCheck : ITargetPreconditionCheck
    {
        protected const int MaxUpgradeRetries = 3;

        /// <summary>
        /// Subclass scripts print it as ##octopus[...], and resolvers look for a message with this
        /// name.
        /// </summary>
        const string ServiceMessage = "calamari-upgrade-required";
        
        public abstract string ScriptFragment { get; }

        public abstract string FailedMessage { get; }
        public string FailedServiceMessage => ServiceMessage;
        public string SucceededMessage => null;

        public abstract ScriptResult ResolvePreconditionFailure();

        public string ResolutionFailedMessage => "Calamari upgrade failed";
        public string ResolutionSuccededMessage => "Calamari upgrade successful";
    }
}
