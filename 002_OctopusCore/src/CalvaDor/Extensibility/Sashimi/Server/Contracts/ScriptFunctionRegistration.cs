namespace CalvaDor.Extensibility.Sashimi.Server.Contracts;

/// <summary>
/// A function that deployment scripts can call to write a service message: the function's name and
/// description, the service message it writes and the parameters it takes, by name.
/// </summary>
public class ScriptFunctionRegistration
{
    public ScriptFunctionRegistration(string name, string description, string serviceMessageName, IDictionary<string, FunctionParameter> parameters)
    {
        Name = name;
        Description = description;
        ServiceMessageName = serviceMessageName;
        Parameters = parameters;
    }

    public string Name { get; }

    public string Description { get; }

    public string ServiceMessageName { get; }

    public IDictionary<string, FunctionParameter> Parameters { get; }
}
