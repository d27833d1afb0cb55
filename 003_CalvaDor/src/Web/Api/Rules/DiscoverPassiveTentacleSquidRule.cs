/*
 * After a machine is committed, a passive-tentacle machine with no SQUID triggers a locally
 * dispatched event that carries the machine's ID. Other machines are left alone.
 */
using Octopus.Client.Model;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Model;
using Octopus.Platform.Web.Api;
using CalvaDor.Communications.Handshaking;
using Pipefish.Core;
using Pipefish.Hosting;

namespace CalvaDor.Web.Api.Rules
{
    public class DiscoverPassiveTentacleSquidRule : PersistenceRule<Machine, MachineResource>
    {
        public override string Description
        {
            get { return "If the machine's SQUID is not supplied, the Calvador will discover it automatically."; }
        }

        public IActivitySpace ActivitySpace { get; set; }

        /// <summary>
        /// This runs after commit, so the event carries the ID of a machine that has already been
        /// stored.
        /// </summary>
        protected override void AfterCommit(Machine machine, MachineResource resource, ISpecialRuleContext context)
        {
            // Only a null SQUID counts here; an empty string does not trigger the event.
            if (machine.CommunicationStyle == CommunicationStyle.TentaclePassive && machine.Squid == null)
            {
                ActivitySpace.AnonymousDispatchLocal(new PassiveTentacleSquidRequiredEvent(machine.Id));
            }
        }
    }
}
