/*
 * Declares an asynchronous, cancellable engine with two operations. Evaluate runs a generic policy
 * evaluation and returns a result. Lint checks a single LintingCompliancePolicy and returns a
 * linting result.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.CompliancePolicies;

#nullable enable
namespace Octopus.Core.Features.CompliancePolicies
{
    public interface ICompliancePolicyEngine
    {
        /// <summary>
        /// Evaluate is generic over the evaluation's data and input types, so any
        /// ICompliancePolicyEvaluation can be passed as it is.
        /// </summary>
        public Task<CompliancePolicyEvaluationResult> Evaluate<TData, TInput>(ICompliancePolicyEvaluation<TData, TInput> evaluation, CancellationToken cancellationToken);
        public Task<CompliancePolicyLintingResult> Lint(LintingCompliancePolicy policy, CancellationToken cancellationToken);
    }
}
