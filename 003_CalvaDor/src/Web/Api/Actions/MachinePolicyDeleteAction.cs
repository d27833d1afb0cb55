/*
 * Deletes one machine policy and moves every machine and worker that used it onto the default
 * policy. The default is found by loading all policies. The request is refused if there is no
 * default, or if the target is the default. Otherwise rows in the Machine and Worker tables are
 * repointed, an audit event is stored and the policy is deleted, all on the injected transaction.
 * That transaction is committed only at the end, so the reassignment, the audit entry and the
 * delete are persisted together.
 */
using System;
using System.Linq;
using Nancy;
using Nevermore;
using CommandParameterValues = Nevermore.CommandParameterValues;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Policies;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class MachinePolicyDeleteAction : CustomActionWithIdResponder<MachinePolicyDeleteAction>
    {
        /// <summary>
        /// Response registrations are static, so each one is registered once per type rather than
        /// once per request.
        /// </summary>
        static readonly StatusCodeRegistration okResponse = Responder<CustomActionResponseDescriptor<MachinePolicyDeleteAction>>.RegisterResponse(HttpStatusCode.OK);
        static readonly BadRequestRegistration defaultPolicyMissingResponse = Responder<CustomActionResponseDescriptor<MachinePolicyDeleteAction>>.RegisterBadRequest(CommonValidationMessages.MachinePolicy.DefaultPolicyMissingText);
        static readonly BadRequestRegistration cantDeleteDefaultResponse = Responder<CustomActionResponseDescriptor<MachinePolicyDeleteAction>>.RegisterBadRequest("You cannot delete your default machine policy.");

        readonly IOctopusRelationalTransaction transaction;
        readonly IEventStore eventStore;

        public MachinePolicyDeleteAction(IOctopusRelationalTransaction transaction, IEventStore eventStore)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
        }
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // The policy is loaded before any checks so that its name, id and space are available
            // for the audit event built later.
            var machinePolicyToDelete = transaction.LoadRequired<MachinePolicy>(id);

            // Every policy is read into memory and then filtered. FirstOrDefault gives null when
            // no policy is flagged as default, and the first match in query order when several are
            // flagged.
            var defaultMachinePolicy = transaction.Query<MachinePolicy>().ToList().Where(x => x.IsDefault).Select(x => x.Id).FirstOrDefault();
            // IsNullOrWhiteSpace also covers the null from FirstOrDefault, so a missing default
            // returns a bad request instead of reassigning machines to nothing.
            if (string.IsNullOrWhiteSpace(defaultMachinePolicy))
                return defaultPolicyMissingResponse.Response();
            // Equals is an ordinal, case-sensitive comparison, so the id must match the default's
            // id exactly for the delete to be refused.
            if (id.Equals(defaultMachinePolicy))
                return cantDeleteDefaultResponse.Response();

            // Reassignment runs before the delete so that, once the policy is removed, no machine
            // or worker row still names its id. Both tables are handled because either can hold a
            // MachinePolicyId.
            ResetMachinesToDefault(transaction, "Machine", defaultMachinePolicy, id);
            ResetMachinesToDefault(transaction, "Worker", defaultMachinePolicy, id);

            // Audit
            var auditEvent = ExecuteFirstRule<ICustomAuditRule, EventBuilder>(rule => rule.FormatAuditEvent(machinePolicyToDelete, EventCategory.Deleted)) ??
                     Event.Build(EventCategory.Deleted, machinePolicyToDelete.SpaceId)
                         .Append(machinePolicyToDelete.GetType().DisplayName()).Append(" ").AppendReference(machinePolicyToDelete.Name, machinePolicyToDelete.Id).Append(" was deleted");
            // The event is stored through a system runner on the same transaction and before
            // Commit, so it is saved together with the delete.
            eventStore.Store(transaction.AsSystemRunner(), auditEvent, machinePolicyToDelete);

            // Delete
            transaction.Delete(machinePolicyToDelete);
            transaction.Commit();

            return okResponse.Response();
        }

        /// <summary>
        /// Repoints every row in the given table from the old policy to the default. The
        /// transaction is widened to all permissions and all space partitions, so rows in every
        /// space are updated and not only the caller's. For example, with default D and deleted P,
        /// each row whose MachinePolicyId is P becomes D. The table name is placed into the SQL
        /// text, while both ids are passed as parameters.
        /// </summary>
        private void ResetMachinesToDefault(IOctopusRelationalTransaction relationalTransaction, string tableName, string defaultMachinePolicyId, string oldMachinePolicyId)
        {
            var systemTransaction = relationalTransaction.AsUserWithAllPermissions().ForSpaceContext(SpacePartitionsDefinition.AllPartitions());
            systemTransaction.ExecuteScalar<int>($"UPDATE [" + tableName + "] SET [MachinePolicyId]=@defaultMachinePolicyId WHERE [MachinePolicyId]=@oldMachinePolicyId",
                new CommandParameterValues
                {
                    {"defaultMachinePolicyId", defaultMachinePolicyId},
                    {"oldMachinePolicyId", oldMachinePolicyId}
                });
        }
    }
}
