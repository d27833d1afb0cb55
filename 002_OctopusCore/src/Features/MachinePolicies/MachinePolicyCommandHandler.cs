/*
 * Shared base for machine policy command handlers. It gives them the policy store and validator
 * plus three helpers: validation that throws with every error collected, in-place cron clean-up,
 * and demotion of other default policies. None of the helpers saves the model passed in;
 * subclasses choose when each runs.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence;
using Octopus.Core.Validation;

namespace Octopus.Core.Features.MachinePolicies
{
    public abstract class MachinePolicyCommandHandler
    {
        protected readonly IDocumentStore<Model.Policies.MachinePolicy, string> PolicyStore;
        protected readonly IDocumentValidator<Model.Policies.MachinePolicy> PolicyValidator;

        protected MachinePolicyCommandHandler(IDocumentStore<Model.Policies.MachinePolicy, string> policyStore, IDocumentValidator<Model.Policies.MachinePolicy> policyValidator)
        {
            PolicyStore = policyStore;
            PolicyValidator = policyValidator;
        }

        protected async Task ValidateMachinePolicyResource(Model.Policies.MachinePolicy model, CancellationToken cancellationToken)
        {
            var result = await PolicyValidator.ValidateAsync(model, cancellationToken);
            // Any error fails the whole model, and all errors are carried into the exception
            // together, not just the first.
            if (result.Errors.Any())
            {
                throw new DomainValidationException(new FluentValidation.Results.ValidationResult(result.Errors));
            }
        }

        protected static void SanitizeCronExpression(Model.Policies.MachinePolicy model)
        {
            // The cleaned string replaces the original on the model itself, and nothing is
            // returned.
            model.MachineHealthCheckPolicy.HealthCheckCron = model.MachineHealthCheckPolicy.HealthCheckCron.SanitizeCron();
        }

        protected async Task EnsureOnlyOneMachinePolicyIsDefault(Model.Policies.MachinePolicy model, CancellationToken cancellationToken)
        {
            // This is a no-op unless the model is being made default.
            if (!model.IsDefault) return;
            // The defaults are materialised first, so the updates below run after the query has
            // been read. Example: if A is default and B arrives flagged default, A is set false
            // and updated, while B, matched by Id, is skipped.
            var defaultPolicies = PolicyStore.Query().Where(x => x.IsDefault).ToList();
            foreach (var defaultPolicy in defaultPolicies.Where(p => p.Id != model.Id))
            {
                defaultPolicy.IsDefault = false;
                await PolicyStore.Update(defaultPolicy, cancellationToken);
            }
        }
    }
}
