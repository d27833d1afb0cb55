/*
 * Checks inputs for a step id and version asynchronously, returning a read-only list of validation
 * errors; cancellable.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Validation
{
    public interface IStepPackageInputsValidator
    {
        Task<IReadOnlyList<StepInputValidationError>> Validate(string stepId, string version, object inputs,
            CancellationToken cancellationToken);
    }
}
