/*
 * Builds AWS authentication settings for target discovery through a fluent builder, then fixes
 * them in a context whose properties are read-only. A new builder starts with worker credentials
 * and no assumed role. Each With call replaces one part and returns the same builder, so calls can
 * be chained. Build passes the current credentials, role and regions into the context. The context
 * derives a readable authentication method label from the credential and role objects it holds.
 * The nested classes carry the fields for each variant.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using CalvaDor.Extensibility.Sashimi.Aws.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;

public class AwsAuthenticationContextBuilder
{
    /// <summary>
    /// These starting values match what Default sets, so a new builder and Default produce the same
    /// context.
    /// </summary>
    IAwsAssumedRole role = new AwsAuthenticationContext.NoAssumedRole();
    IAwsCredentials credentials = new AwsAuthenticationContext.WorkerCredentials();
    /// <summary>
    /// Stays null unless WithRegions is called, and Build passes it on unchanged.
    /// </summary>
    IEnumerable<string>? regions;

    public static AwsAuthenticationContextBuilder Default => new AwsAuthenticationContextBuilder().WithWorkerCredentials().WithNoAssumedRole();

    public AwsAuthenticationContextBuilder WithRegions(IEnumerable<string> regions)
    {
        this.regions = regions;
        return this;
    }

    public AwsAuthenticationContextBuilder WithWorkerCredentials()
    {
        credentials = new AwsAuthenticationContext.WorkerCredentials();
        return this;
    }

    public AwsAuthenticationContextBuilder WithNoAssumedRole()
    {
        role = new AwsAuthenticationContext.NoAssumedRole();
        return this;
    }

    public AwsAuthenticationContextBuilder WithAccountCredentials(string accountId, AccountDetails accountDetails)
    {
        // The label is "account" only for the plain AWS account type, and any other account type
        // gets "oidcAccount". This label later becomes the first part of the context's
        // AuthenticationMethod.
        credentials = new AwsAuthenticationContext.AccountCredentials
        {
            Type = accountDetails.AccountType == AccountTypes.AmazonWebServicesAccountType ? "account" : "oidcAccount",
            AccountId = accountId,
            Account = accountDetails
        };
        return this;
    }

    public AwsAuthenticationContextBuilder WithAssumedRole(string arn, string sessionName, int? sessionDuration, string externalId)
    {
        role = new AwsAuthenticationContext.AssumedRole
        {
            Arn = arn,
            SessionName = sessionName,
            SessionDuration = sessionDuration,
            ExternalId = externalId
        };
        return this;
    }

    public AwsAuthenticationContext Build()
    {
        return new AwsAuthenticationContext(credentials, role, regions);
    }
}

public class AwsAuthenticationContext : ITargetDiscoveryAuthenticationDetails
{
    public AwsAuthenticationContext(IAwsCredentials credentials, IAwsAssumedRole role, IEnumerable<string> regions)
    {
        Regions = regions;
        Credentials = credentials;
        Role = role;
        // Example: account credentials labelled "account" with an AssumedRole give "account with
        // Assumed Role", while worker credentials with NoAssumedRole give "Worker". Only these two
        // type tests shape the label.
        AuthenticationMethod = $"{(Credentials is AccountCredentials accountCredentials ? accountCredentials.Type : "Worker")}{(Role is AssumedRole ? " with Assumed Role" : "")}";
    }

    public string Type => "Aws";
    public string AuthenticationMethod { get; }

    public IAwsCredentials Credentials { get; }
    public IAwsAssumedRole Role { get; }
    public IEnumerable<string> Regions { get; }

    internal class AccountCredentials : IAwsCredentials
    {
        public string? Type { get; set; }
        public string AccountId { get; init; }
        public object Account { get; init; }
    }

    internal class WorkerCredentials : IAwsCredentials
    {
        public string Type => "worker";
    }

    internal class AssumedRole : IAwsAssumedRole
    {
        public string Type => "assumeRole";
        public string Arn { get; init; }

        /// <summary>
        /// When these optional role fields are unset, Json.NET leaves them out of the JSON instead
        /// of writing them as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? SessionName { get; init; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? SessionDuration { get; init; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? ExternalId { get; init; }
    }

    internal class NoAssumedRole : IAwsAssumedRole
    {
        public string Type => "noAssumedRole";
    }
}
