/*
 * Prints the current master key as base64 to the console, either on its own or as a JSON object
 * with a MasterKey property. Console logging is suppressed. The log file records only that the key
 * was shown and for which user, so the key itself is not written to the log here.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Configuration;
using Octopus.Shared;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Serilog;

namespace CalvaDor.Commands.MasterKeyCommands
{
    public class ShowMasterKeyCommand : AbstractStandardCommand
    {
        readonly Lazy<IMasterKey> masterKey;
        readonly ILogFileOnlyLogger logFileOnlyLogger;
        static readonly string TextFormat = "text";
        static readonly string JsonFormat = "json";
        static readonly string[] SupportedFormats = new[] { TextFormat, JsonFormat };
        
        public string Format { get; set; } = TextFormat;

        public ShowMasterKeyCommand(Lazy<IMasterKey> masterKey, IApplicationInstanceSelector selector, ILogger logger, ILogFileOnlyLogger logFileOnlyLogger)
            : base(selector, logger, logFileOnlyLogger)
        {
            this.masterKey = masterKey;
            this.logFileOnlyLogger = logFileOnlyLogger;
            Options.Add("format=", $"The format of the output ({string.Join(",", SupportedFormats)}). Defaults to {Format}.", v => Format = v);
        }

        /// <summary>
        /// Suppressing console logging keeps the console output to just the key or its JSON, e.g.
        /// {"MasterKey":"..."}.
        /// </summary>
        public override bool SuppressConsoleLogging => true;

        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            await base.Start(commandRuntime, cancellationToken);

            // Only 'text' and 'json' pass, compared ignoring case; anything else ends the command
            // with a ControlledFailureException.
            if (!SupportedFormats.Contains(Format, StringComparer.OrdinalIgnoreCase))
            {
                throw new ControlledFailureException($"The format '{Format}' is not supported. Try {string.Join(" or ", SupportedFormats)}.");
            }

            logFileOnlyLogger.Information("Octopus Master Key: <<written directly to console>> for " + ProcessIdentity.CurrentUserName);

            var masterKeyValue = Convert.ToBase64String(masterKey.Value.MasterKey);
            // Console.Write adds no trailing newline after the key.
            Console.Write(string.Equals(Format, JsonFormat) ? JsonConvert.SerializeObject(new { MasterKey = masterKeyValue }) : masterKeyValue);
        }
    }
}
