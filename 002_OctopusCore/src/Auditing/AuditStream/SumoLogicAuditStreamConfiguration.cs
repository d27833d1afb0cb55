/*
 * Describes a Sumo Logic audit sink whose entire endpoint URL is held as a sensitive string. The
 * constructor checks that the URL is an absolute HTTP(S) URL and throws otherwise.
 * ConfigureLogSink adds a buffered Sumo Logic sink that posts events under a fixed source name and
 * category.
 */
using FluentValidation.Results;
using Octopus.Core.Model.Exceptions;
using Serilog;
using Serilog.Configuration;
using Serilog.Formatting.Compact;
using Serilog.Sinks.SumoLogic;
using SumoLogic.Logging.Serilog.Extensions;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Auditing.AuditStream;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class SumoLogicAuditStreamConfiguration :
    IAuditStreamConfiguration,
    IDeepCloneable<SumoLogicAuditStreamConfiguration>,
    IEquatable<SumoLogicAuditStreamConfiguration>
{
    public SumoLogicAuditStreamConfiguration(SensitiveString sumoLogicEndpoint)
    {
        ValidateSumoLogicEndpoint(sumoLogicEndpoint);
        SumoLogicEndpoint = sumoLogicEndpoint;
    }

    private static string Name => "CalvaDorEventStream";

    public SensitiveString SumoLogicEndpoint { get; }

    public AuditStreamConfigurationType Type => AuditStreamConfigurationType.SumoLogic;

    public LoggerConfiguration ConfigureLogSink(LoggerSinkConfiguration sinkConfiguration)
    {
        // A value that passed the constructor's absolute-URI check parses here as well. The
        // rendered formatter writes each message with its text already filled in rather than as a
        // template plus arguments.
        return sinkConfiguration.BufferedSumoLogic(
            new Uri(SumoLogicEndpoint.Value),
            sourceName: Name,
            sourceCategory: "CalvaDor",
            batchSize: 5_000,
            textFormatter: new RenderedCompactJsonFormatter());
    }

    private static void ValidateSumoLogicEndpoint(SensitiveString sumoLogicEndpoint)
    {
        if (!UriValidator.IsHttpUri(sumoLogicEndpoint.Value))
        {
            var failure = new ValidationFailure("sumoLogicEndpoint", "The provided Sumo Logic endpoint URL is not a valid HTTP(S) URL.");
            throw new DomainValidationException(new ValidationResult([failure]));
        }
    }
}
