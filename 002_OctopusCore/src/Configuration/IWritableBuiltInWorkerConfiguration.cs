/*
 * Writable built-in worker settings: the domain, user name and password setters each return a
 * bool, and Clear is provided as well.
 */
namespace Octopus.Core.Configuration
{
    public interface IWritableBuiltInWorkerConfiguration : IBuiltInWorkerConfiguration
    {
        bool SetCustomAccountDomain(string domain);
        bool SetCustomAccountUserName(string username);
        bool SetCustomAccountPassword(string password);
        void Clear();
    }
}
