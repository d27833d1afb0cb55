/*
 * Plain data holder for an Azure storage account's name and location.
 */
namespace Octopus.Core.Resources
{
    public class AzureStorageAccountResource
    {
        public AzureStorageAccountResource()
        {
        }

        public string Name { get; set; }
        public string Location { get; set; }
    }
}
