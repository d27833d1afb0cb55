/*
 * Defines the project status values for an ephemeral environment as a string-backed tiny type,
 * along with the response that returns one of them. The constructor is private, so code outside
 * the class cannot create new values. A status is therefore one of the eight static instances,
 * each holding a string identical to its field name.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

public class EphemeralEnvironmentProjectStatusType : TinyType<string>
{
    EphemeralEnvironmentProjectStatusType(string value) : base(value)
    {
    }

    /// <summary>
    /// The values fall into two families of three, Provisioning/Provisioned/ProvisioningFailed and
    /// Deprovisioning/Deprovisioned/DeprovisioningFailed, plus NotConnected and NotProvisioned.
    /// </summary>
    public static readonly EphemeralEnvironmentProjectStatusType NotConnected = new("NotConnected");
    public static readonly EphemeralEnvironmentProjectStatusType NotProvisioned = new("NotProvisioned");
    public static readonly EphemeralEnvironmentProjectStatusType Provisioning = new("Provisioning");
    public static readonly EphemeralEnvironmentProjectStatusType Provisioned = new("Provisioned");
    public static readonly EphemeralEnvironmentProjectStatusType ProvisioningFailed = new("ProvisioningFailed");
    public static readonly EphemeralEnvironmentProjectStatusType Deprovisioning = new("Deprovisioning");
    public static readonly EphemeralEnvironmentProjectStatusType DeprovisioningFailed = new("DeprovisioningFailed");
    public static readonly EphemeralEnvironmentProjectStatusType Deprovisioned = new("Deprovisioned");
}

[MessageContract]
public class GetEphemeralEnvironmentProjectStatusResponse
{
    public GetEphemeralEnvironmentProjectStatusResponse(EphemeralEnvironmentProjectStatusType status)
    {
        Status = status;
    }

    protected GetEphemeralEnvironmentProjectStatusResponse() { }

    [Required]
    public EphemeralEnvironmentProjectStatusType Status { get; set; } = null!;
}
