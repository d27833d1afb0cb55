/*
 * Builds a batch of Amplitude analytics events held as a JSON array, edits them in place, and
 * serializes the batch as UTF-8 JSON HTTP content. The two factories stamp the batch with a
 * round-trip ("o") upload time formatted with invariant culture; only the frontend factory sets an
 * API key. Each mutator runs through one shared loop that hands every event to a lambda, which
 * edits its fields through dynamic access.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Net.Http;
using System.Text;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.TinyTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;

public class AmplitudeEventBatchPayload
{
    /// <summary>
    /// No API key is set here, so ApiKey stays null and, under default Newtonsoft settings, is
    /// written as "api_key": null.
    /// </summary>
    public static AmplitudeEventBatchPayload CreateFromBackendEvents(DateTimeOffset uploadTime, AmplitudeAnalyticsEvent[] backendEvents)
    {
        return new AmplitudeEventBatchPayload
        {
            UploadTime = uploadTime.ToString("o", CultureInfo.InvariantCulture),
            Events = JArray.FromObject(backendEvents)
        };
    }

    public static AmplitudeEventBatchPayload CreateFromFrontendBackendEvents(string apiKey, DateTimeOffset uploadTime, AmplitudeAnalyticsEvent[] frontendEvents)
    {
        return new AmplitudeEventBatchPayload
        {
            ApiKey = apiKey,
            UploadTime = uploadTime.ToString("o", CultureInfo.InvariantCulture),
            Events = JArray.FromObject(frontendEvents)
        };
    }

    /// <summary>
    /// JsonProperty lets Newtonsoft serialize this member even though it is protected.
    /// </summary>
    [JsonProperty("api_key")]
    protected string ApiKey { get; set; }

    [Required]
    [JsonProperty("client_upload_time")]
    protected string UploadTime { get; set; }

    [Required]
    [JsonProperty("events")]
    public JArray Events { get; protected set; }

    public HttpContent ToJsonContent()
    {
        var payload = new AmplitudeEventBatchPayload
        {
            UploadTime = UploadTime,
            Events = Events,
            ApiKey = ApiKey
        };

        return new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
    }

    public void AddUserPropertyToEvents(string propertyName, string value)
    {
        AugmentEventsWith(e =>
        {
            dynamic dynamicEvent = e;

            // Dynamic access to a missing property on a JObject yields null, so events without
            // user_properties get an empty object first.
            if (dynamicEvent.user_properties == null)
            {
                dynamicEvent.user_properties = new JObject();
            }

            // JObject.Add throws if the event already has a property with this name.
            dynamicEvent.user_properties.Add(propertyName, value);
        });
    }

    public void AddNewInsertIdToEvents()
    {
        AugmentEventsWith(e =>
        {
            dynamic dynamicEvent = e;
            // Each event gets its own new Guid, replacing any existing insert_id, so calling this
            // twice changes every id.
            dynamicEvent.insert_id = Guid.NewGuid().ToString();
        });
    }

    public void AddUserPropertyToEvents(string propertyName, string[] value)
    {
        AugmentEventsWith(e =>
        {
            dynamic dynamicEvent = e;

            if (dynamicEvent.user_properties == null)
            {
                dynamicEvent.user_properties = new JObject();
            }

            dynamicEvent.user_properties.Add(propertyName, JToken.FromObject(value));
        });
    }

    public void UpdateWithAmplitudeUserInfo(IReadOnlyCollection<AmplitudeUserInfo> amplitudeUserInfos)
    {
        AugmentEventsWith(e =>
        {
            dynamic dynamicEvent = e;
            // Events with no user_id, or a null one, are left untouched.
            string userId = dynamicEvent.user_id;

            if (userId is null)
            {
                return;
            }

            // When several infos match this user, the first in collection order wins.
            var amplitudeUserInfo = amplitudeUserInfos.FirstOrDefault(userInfo => userInfo.IsValidForUser(userId));

            if (amplitudeUserInfo is null)
            {
                return;
            }

            dynamicEvent.user_id = amplitudeUserInfo.HashedUserId;

            if (!string.IsNullOrEmpty(amplitudeUserInfo.UserEmailDomain))
            {
                dynamicEvent.user_properties.Add("User Email Domain", JToken.FromObject(amplitudeUserInfo.UserEmailDomain));
            }
        });
    }

    public void UpdateAppVersionForEvents(string newAppVersion)
    {
        AugmentEventsWith(e =>
        {
            dynamic dynamicEvent = e;
            dynamicEvent.app_version = newAppVersion;
        });
    }

    public IReadOnlyList<UserId> GetBatchUserIds()
    {
        // Missing or null user_id values are dropped before de-duplication, so ids "a", "a" and a
        // missing one yield a single UserId "a".
        return Events.Select(parsedEvent => parsedEvent.Value<string>("user_id")).WhereNotNull().Distinct().Select(TinyType<string>.Create<UserId>).ToList();
    }

    /// <summary>
    /// Edits apply to the elements stored in Events, so later reads and ToJsonContent see them.
    /// </summary>
    void AugmentEventsWith(Action<dynamic> propertySetter)
    {
        foreach (var parsedEvent in Events)
        {
            propertySetter(parsedEvent);
        }
    }
}
