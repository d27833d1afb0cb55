/*
 * Deletes a machine policy and moves every Worker and Machine row that used it onto the space's
 * default policy. Handle loads the target policy and the current default. It refuses when no
 * default exists or when the target is the default. It then rewrites the two tables with raw
 * UPDATE statements, removes the policy document, and publishes a deleted event naming both the
 * removed policy id and the replacement policy id. The rows are re-pointed before the removal, so
 * no row is left referencing an id that no longer exists.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.MachinePolicies;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources.MachinePolicies.Events;
using CalvaDor.Extensibility.Mediator;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.MachinePolicies
{
    public class DeleteMachinePolicyCommandHandler : IHandleCommand<DeleteMachinePolicyCommand, DeleteMachinePolicyResponse>
    {
        readonly IDocumentStore<Model.Policies.MachinePolicy, string> policyStore;
        readonly IWriteQueryExecutor rawWriteQueryExecutor;
        readonly IMediator mediator;
        public DeleteMachinePolicyCommandHandler(IDocumentStore<Model.Policies.MachinePolicy, string> policyStore, IWriteQueryExecutor rawWriteQueryExecutor, IMediator mediator)
        {
            this.policyStore = policyStore;
            this.rawWriteQueryExecutor = rawWriteQueryExecutor;
            this.mediator = mediator;
        }

        public async Task<DeleteMachinePolicyResponse> Handle(DeleteMachinePolicyCommand command, CancellationToken cancellationToken)
        {
            var machinePolicy = await policyStore.GetAsync(command.Id.Value, cancellationToken);
            // The default is found by its IsDefault flag, taking the first match. If several
            // policies carry the flag, whichever the query returns first becomes the replacement.
            var defaultPolicy = policyStore.Query().FirstOrDefault(x => x.IsDefault);

            if (defaultPolicy == null)
            {
                // The helper always throws. Its DoesNotReturn attribute lets nullable flow
                // analysis treat defaultPolicy as non-null on the lines below.
                ThrowMissingDefaultPolicyException();
            }

            // Rejects the target if it is flagged default or shares the found default's id, so
            // this handler never deletes the policy it is about to move machines onto.
            EnsureDeletedMachinePolicyIsNotDefault(machinePolicy, defaultPolicy);

            // Workers are updated before Machines, and both calls pass the same pair of ids. Each
            // call moves every row pointing at the deleted policy, however many there are,
            // including none.
            await RevertMachinesToDefaultPolicy("Worker", defaultPolicy.Id.ToMachinePolicyId(), machinePolicy.Id.ToMachinePolicyId(), cancellationToken);
            await RevertMachinesToDefaultPolicy("Machine", defaultPolicy.Id.ToMachinePolicyId(), machinePolicy.Id.ToMachinePolicyId(), cancellationToken);

            // Removal follows both table updates, so if either UPDATE throws, the policy document
            // is not removed.
            await policyStore.Remove(machinePolicy, cancellationToken: cancellationToken);

            // The event carries the space, the deleted id and the default id the machines were
            // moved to. It is published only after the removal completes.
            await mediator.Publish(MachinePolicyDeletedEvent.Create(machinePolicy.SpaceId, machinePolicy.Id.ToMachinePolicyId(), defaultPolicy.Id.ToMachinePolicyId()), cancellationToken);
            
            return new DeleteMachinePolicyResponse();
        }

        [System.Diagnostics.CodeAnalysis.DoesNotReturn]
        void ThrowMissingDefaultPolicyException()
        {
            var error = new FluentValidation.Results.ValidationFailure(string.Empty, CommonValidationMessages.MachinePolicy.DefaultPolicyMissingText);
            throw new DomainValidationException(new FluentValidation.Results.ValidationResult(new[] { error }));
        }

        void EnsureDeletedMachinePolicyIsNotDefault(Model.Policies.MachinePolicy machinePolicy, Model.Policies.MachinePolicy defaultPolicy)
        {
            // Example: a non-default policy whose id differs from the default returns here. The
            // default itself, or any policy flagged IsDefault, falls through to the throw below.
            if (!machinePolicy.IsDefault && machinePolicy.Id != defaultPolicy.Id)
            {
                return;
            }

            var error = new FluentValidation.Results.ValidationFailure(string.Empty, "You cannot delete your default machine policy.");
            throw new DomainValidationException(new FluentValidation.Results.ValidationResult(new[] { error }));
        }

        async Task RevertMachinesToDefaultPolicy(string table, MachinePolicyId defaultMachinePolicyId, MachinePolicyId deletedMachinePolicyId, CancellationToken cancellationToken)
        {
            // The table name is placed into the SQL text, while both ids go in as command
            // parameters. The only table names ever passed in are the two literals from Handle.
            await rawWriteQueryExecutor.DbContext.Database.ExecuteNonQueryAsync(
                $"UPDATE [{table}] SET [MachinePolicyId]=@defaultMachinePolicyId WHERE [MachinePolicyId]=@deletedMachinePolicyId",
                cancellationToken,
                new CommandParameterValues()
                {
                    {"defaultMachinePolicyId", defaultMachinePolicyId},
                    {"deletedMachinePolicyId", deletedMachinePolicyId},
                });
        }
    }
}
