using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ServiceMessages;

/// <summary>
/// Creates the details of an account from the properties of the service message a script wrote.
/// </summary>
public interface ICreateAccountDetailsServiceMessageHandler
{
    /// <summary>
    /// Names the kind of account in the audit entry for the account made.
    /// </summary>
    string AuditEntryDescription { get; }

    string ServiceMessageName { get; }

    IEnumerable<ScriptFunctionRegistration> ScriptFunctionRegistrations { get; }

    AccountDetails CreateAccountDetails(IDictionary<string, string> messageProperties, ITaskLog taskLog);
}
