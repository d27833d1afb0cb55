/*
 * Describes a Splunk HTTP Event Collector audit sink. The constructor rejects any endpoint that is
 * not an absolute HTTP(S) URL before storing it. ConfigureLogSink adds an event collector sink to
 * a Serilog configuration using the stored endpoint and the optional token.
 */
using FluentValidation.Results;
using Octopus.Core.Model.Exceptions;
using Serilog;
using Serilog.Configuration;
using Serilog.Sinks.Splunk;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Auditing.AuditStream;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class SplunkAuditStreamConfiguration :
    IAuditStreamConfiguration,
    IDeepCloneable<SplunkAuditStreamConfiguration>,
    IEquatable<SplunkAuditStreamConfiguration>
{
    public SplunkAuditStreamConfiguration(string splunkEndpoint, SensitiveString? splunkEventCollectorToken)
    {
        // Validation throws before any property is set, so an invalid endpoint never yields an
        // instance.
        ValidateSplunkEndpoint(splunkEndpoint);
        SplunkEndpoint = splunkEndpoint;
        SplunkEventCollectorToken = splunkEventCollectorToken;
    }

    public string SplunkEndpoint { get; }
    public SensitiveString? SplunkEventCollectorToken { get; }

    public AuditStreamConfigurationType Type => AuditStreamConfigurationType.Splunk;

    public LoggerConfiguration ConfigureLogSink(LoggerSinkConfiguration sinkConfiguration)
    {
        // Events are batched and sent every five seconds, and a missing token is passed on as
        // null.
        return sinkConfiguration.EventCollector(
            SplunkEndpoint,
            SplunkEventCollectorToken?.Value,
            batchIntervalInSeconds: 5);
    }

    private static void ValidateSplunkEndpoint(string splunkEndpoint)
    {
        if (!UriValidator.IsHttpUri(splunkEndpoint))
        {
            var failure = new ValidationFailure("splunkEndpoint", "The provided Splunk endpoint URL is not a valid HTTP(S) URL.");
            throw new DomainValidationException(new ValidationResult([failure]));
        }
    }
}
