/*
 * A response carrying one page of installation history, with one version string and install time
 * per entry, in the handler's newest-first order.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.InstallationHistory.MessageContracts;

public record InstallationData(string Version, DateTimeOffset InstalledAt);

[MessageContract]
public class GetInstallationHistoryBffResponse(InstallationData[] installations)
{
    [Required]
    public InstallationData[] Installations { get; set; } = installations;
}
