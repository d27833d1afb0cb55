/*
 * Groups an array of policy versions with supporting data and an evaluated input, all as read-only
 * properties.
 */
using Octopus.Core.Model.CompliancePolicies;

#nullable enable
namespace Octopus.Core.Features.CompliancePolicies
{
    /// <summary>
    /// Both type parameters are covariant (out), so an evaluation of more derived types can stand
    /// in for one of base types.
    /// </summary>
    public interface ICompliancePolicyEvaluation<out TSupportingData, out TEvaluatedInput>
    {
        CompliancePolicyVersion[] Policies { get; }
        
        TSupportingData Data { get; }
        
        TEvaluatedInput Input { get; }
    }
}
