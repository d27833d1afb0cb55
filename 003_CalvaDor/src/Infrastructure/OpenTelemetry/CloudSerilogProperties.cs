using Microsoft.Extensions.Configuration;
using Serilog.Parsing;

namespace CalvaDor.Infrastructure.OpenTelemetry
{
    // ReSharper disable once InconsistentNaming
    public record CloudSerilogProperties
    {
        public string? ShortId { get; set; }
        public string? Reef { get; set; }

        /// <summary>
        /// Returns a record that represents the configuration of Serilog properties expected by Cloud
        /// </summary>
        public static CloudSerilogProperties Read()
        {
            // Environment variables are added after the file, so they override values from
            // serilog.json.
            var config = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
                //The config file could be json, xml or even an ini file.
                //Let's assume that we will only use json
                //The bool at the end makes it 'optional'
                .AddJsonFile("serilog.json", true)
                .AddEnvironmentVariables()
                .Build();

            var serilogProperties = new CloudSerilogProperties();

            // Properties missing from the section stay null.
            config.GetSection(Section).Bind(serilogProperties);

            return serilogProperties;
        }

        /// <summary>
        /// In environment variables this section is written with double underscores, e.g.
        /// Serilog__Properties__ShortId.
        /// </summary>
        public static string Section => "Serilog:Properties";
    }
}
