namespace CalvaDor.Extensibility.ServiceNowIntegration;

/// <summary>
/// Names of the variables the ServiceNow integration sets on a deployment: the change request it
/// raised and the connection it used. They share the "Octopus.ServiceNowIntegration." prefix of
/// the integration's "Octopus.ServiceNowIntegration.IsEnabled" variable.
/// </summary>
public static class SpecialVariables
{
    const string Prefix = "Octopus.ServiceNowIntegration.";

    public const string ServiceNowVariablePrefix = Prefix;

    public const string ChangeRequestNumber = Prefix + "ChangeRequestNumber";
    public const string ChangeRequestId = Prefix + "ChangeRequestId";

    public static class ConnectionParameters
    {
        const string ConnectionPrefix = Prefix + "Connection.";

        public const string Id = ConnectionPrefix + "Id";
        public const string Name = ConnectionPrefix + "Name";
        public const string BaseUrl = ConnectionPrefix + "BaseUrl";
        public const string OAuthClientId = ConnectionPrefix + "OAuthClientId";
        public const string OauthClientSecret = ConnectionPrefix + "OAuthClientSecret";
        public const string Username = ConnectionPrefix + "Username";
        public const string Password = ConnectionPrefix + "Password";
    }
}
