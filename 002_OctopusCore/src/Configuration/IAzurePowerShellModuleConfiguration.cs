/*
 * Contract for reading and writing the Azure PowerShell module setting.
 */
namespace Octopus.Core.Configuration
{
    public interface IAzurePowerShellModuleConfiguration
    {
        string AzurePowerShellModule { get; set; }
    }
}
