/*
 * Defines the certificate usage query, keyed by space and certificate id, and its response, which
 * holds four read-only collections of UsageRecord, one per kind of referrer.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model.Certificates;

namespace Octopus.Core.Features.Certificates.Bff.MessageContracts;

[MessageContract]
public class GetCertificateUsagesBffRequest : IRequest<GetCertificateUsagesBffRequest, GetCertificateUsagesBffResponse>
{
    protected GetCertificateUsagesBffRequest()
    {
    }

    /// <summary>
    /// Unlike the other contracts, this constructor does not chain to the protected one; that
    /// constructor is empty, so the result is the same.
    /// </summary>
    public GetCertificateUsagesBffRequest(SpaceId spaceId, CertificateId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public CertificateId Id { get; set; }
}

[MessageContract]
public class GetCertificateUsagesBffResponse
{
    protected GetCertificateUsagesBffResponse()
    {
    }

    /// <summary>
    /// The collections are stored as given, so the handler's lists become the response lists. Each
    /// is marked Required, so an empty list is valid but null is not.
    /// </summary>
    public GetCertificateUsagesBffResponse(
        IReadOnlyCollection<UsageRecord> projects,
        IReadOnlyCollection<UsageRecord> libraryVariableSets,
        IReadOnlyCollection<UsageRecord> tenants,
        IReadOnlyCollection<UsageRecord> deploymentTargets)
    {
        Projects = projects;
        LibraryVariableSets = libraryVariableSets;
        Tenants = tenants;
        DeploymentTargets = deploymentTargets;
    }

    [Required]
    public IReadOnlyCollection<UsageRecord> Projects { get; set; }

    [Required]
    public IReadOnlyCollection<UsageRecord> LibraryVariableSets { get; set; }

    [Required]
    public IReadOnlyCollection<UsageRecord> Tenants { get; set; }

    [Required]
    public IReadOnlyCollection<UsageRecord> DeploymentTargets { get; set; }
}

/// <summary>
/// Id, SpaceId and Name are plain strings, so the record carries no typed ids.
/// </summary>
public record UsageRecord(string Id, string SpaceId, string Name);
