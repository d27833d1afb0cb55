/*
 * Lets an Azure worker verify its target; AzureWebApp's version returns on success and throws on
 * failure.
 */
namespace Octopus.Worker.Azure
{
    public interface IAzureService
    {
        void CheckHealth();
    }
}
