/*
 * Builds a 200 response whose JSON body uses snake_case names. AmplitudeOkResult always sends Code
 * 200, with the three optional counters left null.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace CalvaDor.Web.Controllers.Telemetry
{
    public class AmplitudeOkResult : ObjectResult
    {
        public AmplitudeOkResult() : base(new AmplitudeOkResultPayload {Code = 200})
        {
            StatusCode = 200;
        }
    }

    public class AmplitudeOkResultPayload
    {
        /// <summary>
        /// Only Code is marked Required. The nullable fields stay null unless some other code sets
        /// them.
        /// </summary>
        [Required, JsonProperty("code")] public int Code { get; set; }
        [JsonProperty("events_ingested")] public int? EventsIngested { get; set; }
        [JsonProperty("payload_size_bytes")] public int? PayloadSizeBytes { get; set; }
        [JsonProperty("server_upload_time")] public long? ServerUploadTime { get; set; }
    }
}
