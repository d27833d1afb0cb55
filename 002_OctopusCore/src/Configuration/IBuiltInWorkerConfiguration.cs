/*
 * Built-in worker account settings: an optional custom domain, user name and password, and flags
 * for a custom or default account. It also has helpers that return a description, a
 * NetworkCredential and a formatted user name.
 */
using System.Net;

namespace Octopus.Core.Configuration
{
    public interface IBuiltInWorkerConfiguration
    {
        string CustomAccountDomain { get; }
        string CustomAccountUserName { get; }
        string CustomAccountPassword { get; }

        bool IsUsingCustomAccount { get; }
        bool IsUsingDefaultAccount { get; }

        string GetBuiltInWorkerUserDescription();
        NetworkCredential GetCredential();
        string GetFormattedUsername();
    }
}
