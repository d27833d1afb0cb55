using CalvaDor.MessageContracts.Features.LibraryVariableSets;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Resources;

/// <summary>
/// Where a certificate is used: the projects, variable sets and tenants whose variables hold it
/// and the deployment targets that use it, each as the API shows it. Only those the caller may see
/// are listed.
/// </summary>
public class CertificateUsageResource
{
    public ProjectResource[] ProjectUsages { get; set; } = [];

    public LibraryVariableSetResource[] LibraryVariableSetUsages { get; set; } = [];

    public TenantResource[] TenantUsages { get; set; } = [];

    public MachineResource[] DeploymentTargetUsages { get; set; } = [];
}
