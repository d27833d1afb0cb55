/*
 * Runs the wrapped veto check, then asks the worker pool for its default-pool validation failures
 * and throws DomainValidationException carrying all of them when any exist.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.WorkerPools;

namespace Octopus.Core.Persistence.Database.Deletion
{
    public class WorkPoolDeletionVetoCheckDecorator : IDocumentDeletionVetoCheck<WorkerPool, string>
    {
        readonly IDocumentDeletionVetoCheck<WorkerPool, string> vetoCheck;

        public WorkPoolDeletionVetoCheckDecorator(IDocumentDeletionVetoCheck<WorkerPool, string> vetoCheck)
        {
            this.vetoCheck = vetoCheck;
        }

        public async ValueTask EnsureCanBeDeleted(WorkerPool model, CancellationToken cancellationToken)
        {
            await vetoCheck.EnsureCanBeDeleted(model, cancellationToken);
            // ToArray evaluates the failures once, so the Any test and the exception see the same
            // set. An empty result lets deletion proceed.
            var validationFailures = model.DefaultWorkerPoolCannotBeDeleted().ToArray();
            if (validationFailures.Any())
            {
                throw new DomainValidationException(new ValidationResult(validationFailures));
            }
        }
    }
}
