/*
 * Message contract for the response saying whether database maintenance is required, carried as
 * one required flag.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.MaintenanceOperations.MessageContracts;

[MessageContract]
public class IsDatabaseMaintenanceRequiredResponse
{
    protected IsDatabaseMaintenanceRequiredResponse() { }

    public IsDatabaseMaintenanceRequiredResponse(bool isMaintenanceRequired)
    {
        IsMaintenanceRequired = isMaintenanceRequired;
    }

    [Required]
    public bool IsMaintenanceRequired { get; set; }
}
