/*
 * Writes the server's master key to the console as base64, either bare or wrapped in a JSON
 * object, depending on the format option. Console logging is suppressed so log lines do not mix
 * with the key on standard output. The log file records only that the key was shown and for which
 * user.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Configuration;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;

namespace CalvaDor.Commands
{
    public class ShowMasterKeyCommand : AbstractStandardCommand
    {
        private static readonly string TextFormat = "text";
        private static readonly string JsonFormat = "json";

        private static readonly string[] SupportedFormats =
        {
            TextFormat,
            JsonFormat
        };

        readonly Lazy<IMasterKey> masterKey;

        public override bool SuppressConsoleLogging => true;

        public string Format { get; set; } = TextFormat;

        public ShowMasterKeyCommand(Lazy<IMasterKey> masterKey, IApplicationInstanceSelector selector) :
            base(selector)
        {
            this.masterKey = masterKey;

            // The option stores Format exactly as typed. It is checked only when Start runs.
            Options.Add("format=", $"The format of the output ({string.Join(",", SupportedFormats)}). Defaults to {Format}.", v => Format = v);
        }

        protected override void Start()
        {
            base.Start();
            // The check ignores case, so JSON or Text pass. An unknown value such as xml throws a
            // ControlledFailureException before the key is read.
            if (!SupportedFormats.Contains(Format, StringComparer.OrdinalIgnoreCase))
                throw new ControlledFailureException($"The format '{Format}' is not supported. Try {string.Join(" or ", SupportedFormats)}.");
            LogFileOnlyLogger.Info($"Octopus Master Key: <<written directly to console>> for {ProcessIdentity.CurrentUserName}");
            var base64Value = Convert.ToBase64String(masterKey.Value.MasterKey);
            // With format json, the output is {"MasterKey":"<base64>"}. Any other accepted format
            // writes only the base64 string. Console.Write adds no trailing newline in either
            // case.
            Console.Write(string.Equals(Format, JsonFormat, StringComparison.OrdinalIgnoreCase) ? JsonConvert.SerializeObject(new { MasterKey = base64Value }) : base64Value);
        }
    }
}
