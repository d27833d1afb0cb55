/*
 * Deletes a machine policy named by the route id after moving every machine that uses it onto the
 * default policy. The request is refused when no default policy exists or when the target is the
 * default. The reassignment SQL, the audit event and the delete share one transaction and are
 * committed together. The audit text comes from the first custom audit rule that produces one, or
 * otherwise from a built-in message.
 */
using System.Linq;
using Nancy;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Policies;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class DeleteMachinePolicyAction : CustomActionResponder<DeleteMachinePolicyAction>
    {
        readonly IRelationalTransaction transaction;
        readonly IEventStore eventStore;

        public DeleteMachinePolicyAction(IRelationalTransaction transaction, IEventStore eventStore)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
        }

        protected override Response Execute()
        {
            string machinePolicyId = Parameters.id;

            // The id is trimmed so that padded route values match stored ids.
            machinePolicyId = machinePolicyId.Trim();

            if (string.IsNullOrWhiteSpace(machinePolicyId))
            {
                return ErrorResponse.BadRequest("Please specify the machine policy id.");
            }

            var machinePolicy = transaction.LoadRequired<MachinePolicy>(machinePolicyId);
            // All policies are loaded into memory and then filtered, and the first default id is
            // taken; the result is null when none is marked default.
            var defaultMachinePolicyId = transaction.Query<MachinePolicy>()
                .ToList()
                .Where(x => x.IsDefault)
                .Select(x => x.Id)
                .FirstOrDefault();
            // Without a default policy the machines would have nowhere to go, so the request stops
            // here.
            if (string.IsNullOrWhiteSpace(defaultMachinePolicyId))
                return ErrorResponse.BadRequest(CommonValidationMessages.MachinePolicy.DefaultPolicyMissingText);
            
            // This compares the trimmed route id with the default id using ordinal, case-sensitive
            // string equality.
            if (machinePolicyId.Equals(defaultMachinePolicyId))
            {
                return ErrorResponse.BadRequest("You cannot delete your default machine policy.");
            }

            // Machines are moved to the default policy before the delete, so none are left
            // pointing at the removed policy. The scalar result of the UPDATE is not used.
            transaction.ExecuteScalar<int>(
                $"UPDATE [Machine] SET [MachinePolicyId]=@defaultMachinePolicyId WHERE [MachinePolicyId]=@oldMachinePolicyId",
                new CommandParameters {{"defaultMachinePolicyId", defaultMachinePolicyId}, {"oldMachinePolicyId", machinePolicyId}});

            // ExecuteFirstRule yields null when no rule formats the event, and the fallback then
            // builds text such as "<type display name> <policy name> was deleted", with a
            // reference to the policy id.
            eventStore.Store(
                transaction,
                (ExecuteFirstRule<ICustomAuditRule, EventBuilder>(x => x.FormatAuditEvent(machinePolicy, EventCategory.Deleted)) ??
                 Event.Build(EventCategory.Deleted).Append(machinePolicy.GetType().DisplayName())
                     .Append(" ")
                     .AppendReference(machinePolicy.Name, machinePolicy.Id)
                     .Append(" was deleted")),
                machinePolicy,
                OctopusPrincipal);

            transaction.Delete(machinePolicy);

            transaction.Commit();

            // Success returns a bare 200 with no body.
            return HttpStatusCode.OK;
        }
    }
}
