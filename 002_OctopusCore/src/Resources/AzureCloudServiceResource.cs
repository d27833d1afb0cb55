/*
 * Plain data holder for an Azure cloud service's name and location.
 */
namespace Octopus.Core.Resources
{
    public class AzureCloudServiceResource
    {
        public AzureCloudServiceResource()
        {
        }

        public string Name { get; set; }

        public string Location { get; set; }
    }
}
