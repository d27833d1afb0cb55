/*
 * Returns one page of compliance policies together with three counts. All values are set once in
 * the constructor and are read-only afterwards because the setters are private.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CompliancePolicies.MessageContracts;

[MessageContract]
public class GetAllCompliancePoliciesResponse
{
    public GetAllCompliancePoliciesResponse(CompliancePolicyResource[] policies, int itemsPerPage, int filteredItemsCount, int totalItemsCount)
    {
        Policies = policies;
        ItemsPerPage = itemsPerPage;
        FilteredItemsCount = filteredItemsCount;
        TotalItemsCount = totalItemsCount;
    }

    [Required]
    public CompliancePolicyResource[] Policies { get; private set; }

    [Required]
    public int ItemsPerPage { get; private set; }

    /// <summary>
    /// The counts are taken exactly as passed in, and none of them is checked against
    /// Policies.Length or against the others here.
    /// </summary>
    [Required]
    public int FilteredItemsCount { get; private set; }

    [Required]
    public int TotalItemsCount { get; private set; }
}
