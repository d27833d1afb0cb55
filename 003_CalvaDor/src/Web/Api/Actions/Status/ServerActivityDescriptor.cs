/*
 * Holds an actor's description together with its server activity resource and supervision state.
 * The constructor sets all three fields once, and the read-only properties hand them back
 * unchanged.
 */
using Octopus.Client.Model;
using Pipefish.Diagnostics;
using Pipefish.Supervision;

namespace CalvaDor.Web.Api.Actions.Status
{
    class ServerActivityDescriptor
    {
        readonly ActorDescription actor;
        readonly ServerActivityResource resource;
        readonly SupervisionState supervisionState;

        public ServerActivityDescriptor(ActorDescription actor, ServerActivityResource resource, SupervisionState supervisionState)
        {
            this.actor = actor;
            this.resource = resource;
            this.supervisionState = supervisionState;
        }

        public ServerActivityResource Resource => resource;
        public SupervisionState SupervisionState => supervisionState;
        public ActorDescription Actor => actor;
    }
}
