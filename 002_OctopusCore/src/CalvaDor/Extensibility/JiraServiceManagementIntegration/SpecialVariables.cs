namespace CalvaDor.Extensibility.JiraServiceManagementIntegration;

/// <summary>
/// Names of the variables the Jira Service Management integration sets on a deployment: the change
/// request it raised and the connection it used.
/// </summary>
public static class SpecialVariables
{
    const string Prefix = "Octopus.JiraServiceManagementIntegration.";

    public const string ChangeRequestNumber = Prefix + "ChangeRequestNumber";
    public const string ChangeRequestId = Prefix + "ChangeRequestId";

    public static class ConnectionParameters
    {
        const string ConnectionPrefix = Prefix + "Connection.";

        public const string Id = ConnectionPrefix + "Id";
        public const string Name = ConnectionPrefix + "Name";
        public const string BaseUrl = ConnectionPrefix + "BaseUrl";
        public const string Username = ConnectionPrefix + "Username";
        public const string Token = ConnectionPrefix + "Token";
    }
}
