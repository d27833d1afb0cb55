/*
 * Describes an OpenTelemetry audit sink and builds it for Serilog. The constructor stores the
 * endpoint, protocol, headers and optional secret, then validates them and throws one
 * DomainValidationException listing every failure found. When the sink is built,
 * PopulateSinkOptions substitutes the secret into the endpoint and each header value wherever the
 * #{Secret} token appears, so the stored URL and headers only carry the token.
 */
using FluentValidation.Results;
using Octopus.Core.Model.Exceptions;
using Octostache;
using Serilog;
using Serilog.Configuration;
using Serilog.Sinks.OpenTelemetry;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Auditing.AuditStream;

[GenerateIEquatable]
public partial class OpenTelemetryAuditStreamConfiguration :
    IAuditStreamConfiguration,
    IDeepCloneable<OpenTelemetryAuditStreamConfiguration>,
    IEquatable<OpenTelemetryAuditStreamConfiguration>
{
    private const string SecretPlaceholder = "#{Secret}";

    public OpenTelemetryAuditStreamConfiguration(
        string endpoint,
        OtlpProtocol protocol,
        IReadOnlyDictionary<string, string> headers,
        SensitiveString? secret)
    {
        Endpoint = endpoint;
        Protocol = protocol;
        Headers = headers;
        Secret = secret;

        // Validation runs after the properties are assigned, but any failure throws before the
        // instance is returned.
        var validationErrors = GetValidationFailures(endpoint, headers, secret).ToArray();

        if (validationErrors.Any())
        {
            throw new DomainValidationException(new ValidationResult(validationErrors));
        }
    }

    public string Endpoint { get; private set; }

    public OtlpProtocol Protocol { get; private set; }

    public IReadOnlyDictionary<string, string> Headers { get; private set; }

    public SensitiveString? Secret { get; private set; }

    public AuditStreamConfigurationType Type => AuditStreamConfigurationType.OpenTelemetry;

    public LoggerConfiguration ConfigureLogSink(LoggerSinkConfiguration sinkConfiguration)
    {
        // ignoreEnvironment stops the sink from taking OTLP settings from environment variables,
        // so only this object's values apply.
        return sinkConfiguration.OpenTelemetry(PopulateSinkOptions, ignoreEnvironment: true);
    }

    public void PopulateSinkOptions(BatchedOpenTelemetrySinkOptions options)
    {
        // With no secret the token maps to null, and the constructor's validation rejects any
        // token in that case.
        var secretVariable = new VariableDictionary
        {
            { "Secret", Secret?.Value }
        };

        options.Protocol = Protocol;
        options.Endpoint = secretVariable.Evaluate(Endpoint);
        // For example, a header Authorization "Bearer #{Secret}" with secret "abc" is sent as
        // "Bearer abc", and values without the token pass through unchanged.
        options.Headers = Headers.ToDictionary(kvp => kvp.Key, kvp => secretVariable.Evaluate(kvp.Value));
        options.IncludedData = IncludedData.None;
        options.ResourceAttributes["service.name"] = "Octopus Deploy";
        options.ResourceAttributes["event.name"] = "octopus.audit";
    }

    private static IEnumerable<ValidationFailure> GetValidationFailures(
        string endpoint, IReadOnlyDictionary<string, string> headers, SensitiveString? secret)
    {
        if (!UriValidator.IsHttpUri(endpoint))
        {
            yield return new ValidationFailure("endpoint", "The provided OpenTelemetry endpoint URL is not a valid HTTP(S) URL.");
        }

        // An empty secret value counts as no secret.
        var hasSecret = secret != null && !string.IsNullOrEmpty(secret.Value);
        var hasSecretPlaceholder = endpoint.Contains(SecretPlaceholder) || headers.Values.Any(v => v.Contains(SecretPlaceholder));

        // These two checks require the secret and the token to appear together. A secret with no
        // token in the endpoint or any header fails, and so does a token with no secret.
        if (hasSecret && !hasSecretPlaceholder)
        {
            yield return new ValidationFailure(
                "secret",
                "A secret has been provided but it is not used in the endpoint URL or the header values");
        }

        if (!hasSecret && hasSecretPlaceholder)
        {
            yield return new ValidationFailure(
                "secret",
                "No secret has been provided but the endpoint URL or the header values have the secret substitution token");
        }
    }

    IAuditStreamConfiguration IDeepCloneable<IAuditStreamConfiguration>.DeepClone()
    {
        // Returns this same instance rather than a copy.
        return this;
    }

    OpenTelemetryAuditStreamConfiguration IDeepCloneable<OpenTelemetryAuditStreamConfiguration>.DeepClone()
    {
        return this;
    }
}
