using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Serialization.Json;

/// <summary>
/// Holds the JSON settings used to store step inputs and account details on a task. Property names
/// are written in camelCase.
/// </summary>
public static class StepPackagesSerialization
{
    /// <summary>
    /// Lazy builds each settings object once, on first use, and then reuses it.
    /// </summary>
    static readonly Lazy<JsonSerializerSettings> InputsSerializerSettings;
    static readonly Lazy<JsonSerializerSettings> AccountSerializerSettings;

    static StepPackagesSerialization()
    {
        InputsSerializerSettings = new Lazy<JsonSerializerSettings>(() =>
        {
            return new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
        });

        AccountSerializerSettings = new Lazy<JsonSerializerSettings>(() =>
        {
            var settings = InputsSerializerSettings.Value;
            settings.Converters.Add(new FlattenSensitiveStringConverter());
            return settings;
        });
    }

    /// <summary>
    /// This serializes properties of the information on the task, i.e. Inputs, Connection String, etc... This is an internal only detail
    /// and doesn't not reflect how we serialize the inputs over the wire (OctopusRuntimeJsonSerializerSettings).
    /// </summary>
    public static string SerializeAccountDetails(AccountDetails accountDetails) => JsonConvert.SerializeObject(accountDetails, Formatting.None, AccountSerializerSettings.Value);

    /// <summary>
    /// This serializes properties of the information on the task, i.e. Inputs, Connection String, etc... This is an internal only detail
    /// and doesn't not reflect how we serialize the inputs over the wire (OctopusRuntimeJsonSerializerSettings).
    /// </summary>
    public static string? SerializeInputs(JObject inputs) => JsonConvert.SerializeObject(inputs, Formatting.None, InputsSerializerSettings.Value);
}
