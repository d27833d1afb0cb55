using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using Octostache;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ServiceMessages;

/// <summary>
/// Creates the endpoint of a deployment target from the properties of the service message a script
/// wrote. The resolvers look an account, certificate, worker pool or feed up by id or name and give
/// its id (or, for accounts, its type), or null when there is none.
/// </summary>
public interface ICreateTargetServiceMessageHandler
{
    /// <summary>
    /// Names the kind of target in the audit entry for the target made.
    /// </summary>
    string AuditEntryDescription { get; }

    string ServiceMessageName { get; }

    IEnumerable<ScriptFunctionRegistration> ScriptFunctionRegistrations { get; }

    Endpoint BuildEndpoint(IDictionary<string, string> messageProperties,
        VariableDictionary variables,
        Func<string, string?> accountIdResolver,
        Func<string, string?> certificateIdResolver,
        Func<string, string?> workerPoolIdResolver,
        Func<string, AccountType?> accountTypeResolver,
        Func<string, string?> feedIdResolver,
        ITaskLog taskLog);
}
