/*
 * Plain data holder pairing an Azure resource group's id and name.
 */
namespace Octopus.Core.Resources
{
    public class AzureResourceGroupResource
    {
        public string Id { get; set; }
        public string Name { get; set; }
        
        public AzureResourceGroupResource()
        {
        }
    }
}
