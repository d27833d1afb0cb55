/*
 * Runs compliance policies written in Rego against serialized data and input, and checks policy
 * source for structural rules. For evaluation, the data and input are serialized to JSON once and
 * shared by every policy. Each policy is then linted, checked for scope with its `evaluate` rule,
 * and judged with its `result` rule, each step on a fresh engine. Linting parses the Rego into a
 * JSON syntax tree and walks it for the package name, user-defined functions and the mandatory
 * rule. The converters at the end write tiny types as plain strings and read violation actions
 * from strings.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Octopus.Core.Features.CompliancePolicies;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.Exceptions;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;
using Regorus;

namespace CalvaDor.CompliancePolicies;

public class CompliancePolicyEngine : ICompliancePolicyEngine
{
    /// <summary>
    /// Used for data and input sent to the engine: properties holding null are omitted, and tiny
    /// types become bare JSON strings rather than objects.
    /// </summary>
    private static readonly JsonSerializerOptions SerializationOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new SerializationConverter() }
    };

    /// <summary>
    /// Used only to read a policy's `result` output, where violation actions arrive as strings.
    /// </summary>
    private static readonly JsonSerializerOptions DeserializationOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new DeserializationConverter() }
    };

    /// <summary>
    /// The work is synchronous; the awaited completed task only satisfies the async signature. With
    /// no policies the result is NotEvaluated and nothing is serialized.
    /// </summary>
    public async Task<CompliancePolicyEvaluationResult> Evaluate<TData, TInput>(ICompliancePolicyEvaluation<TData, TInput> evaluation, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        if (evaluation.Policies.Length == 0)
        {
            return CompliancePolicyEvaluationResult.NotEvaluated();
        }

        // Any failure, such as in serialization, surfaces as one engine evaluation exception.
        // Failures inside a single policy are mostly turned into Invalid results below.
        try
        {
            return EvaluatePolicy(evaluation);
        }
        catch (Exception ex)
        {
            throw new CompliancePolicyEngineEvaluationException(ex);
        }
    }

    private static EvaluatedCompliancePolicyResult EvaluatePolicy<TData, TInput>(ICompliancePolicyEvaluation<TData, TInput> evaluation)
    {
        // Serialized once here so every policy sees identical JSON, and the serialized input is
        // also carried into the returned result.
        var data = Serialize(evaluation.Data);
        var input = Serialize(evaluation.Input);

        var policyResults = evaluation.Policies.Select(p => EvaluatePolicy(p, data, input))
                                              .ToArray();

        return CompliancePolicyEvaluationResult.Evaluated(input, policyResults);
    }

    /// <summary>
    /// Order matters: lint first, then scope, then conditions, so conditions run only for a valid,
    /// in-scope policy. Any exception is caught here and becomes an Invalid result for this policy
    /// alone, letting the others still run.
    /// </summary>
    private static CompliancePolicyRuleResult EvaluatePolicy(CompliancePolicyVersion policy, string data, string input)
    {
        try
        {
            var lintingResult = LintPolicy(policy.ForLinting());
            if (!lintingResult.Passed)
            {
                return CompliancePolicyRuleResult.Invalid(policy, lintingResult.AllMessages());
            }

            var scoping = EvaluateScope(policy, data, input);
            if (scoping is not null)
            {
                return scoping;
            }

            return EvaluateConditions(policy, data, input);
        }
        catch (Exception ex)
        {
            return CompliancePolicyRuleResult.Invalid(policy, ex.Message);
        }
    }

    /// <summary>
    /// Returns null when the policy applies, meaning evaluation should continue. Only a JSON `true`
    /// counts as in scope; `false`, a number or any other value makes the policy OutOfScope.
    /// </summary>
    private static CompliancePolicyRuleResult? EvaluateScope(CompliancePolicyVersion policy, string data, string input)
    {
        // A new engine per call keeps one policy's modules and data from leaking into another.
        using var engine = new Engine();

        engine.AddPolicy(policy.PolicySlug, policy.Scope);
        engine.AddDataJson(data);
        engine.SetInputJson(input);

        // The rule path is built from the slug, which is why linting insists the package name
        // equals the slug: for slug `abc` the query is `data.abc.evaluate`.
        var resultJson = engine.EvalRule($"data.{policy.PolicySlug}.evaluate");
        if (resultJson is null)
        {
            return CompliancePolicyRuleResult.Invalid(policy, $"Unable to parse scoping output of policy '{policy.PolicySlug}'");
        }

        using var outputDocument = JsonDocument.Parse(resultJson);
        var outputValue = outputDocument.RootElement.ValueKind;
        return outputValue == JsonValueKind.True ? null : CompliancePolicyRuleResult.OutOfScope(policy);
    }

    private static CompliancePolicyRuleResult EvaluateConditions(CompliancePolicyVersion policy, string data, string input)
    {
        using var engine = new Engine();
        
        engine.AddPolicy(policy.PolicySlug, policy.Conditions);
        engine.AddDataJson(data);
        engine.SetInputJson(input);

        // Queries `data.<slug>.result`; the JSON it yields must deserialize into a rule output,
        // otherwise the policy is Invalid.
        var resultJson = engine.EvalRule($"data.{policy.PolicySlug}.result");
        if (resultJson is null)
        {
            return CompliancePolicyRuleResult.Invalid(policy, $"Unable to parse output of policy '{policy.PolicySlug}'");
        }

        var output = JsonSerializer.Deserialize<CompliancePolicyRuleOutput>(resultJson, DeserializationOptions);
        return output is null ? CompliancePolicyRuleResult.Invalid(policy, "Unable to parse policy output") : policy.EvaluatedResult(output);
    }

    private static string Serialize<T>(T input)
    {
        return JsonSerializer.Serialize(input, SerializationOptions);
    }

    /// <summary>
    /// Same checks that evaluation runs before each policy, exposed directly.
    /// </summary>
    public async Task<CompliancePolicyLintingResult> Lint(LintingCompliancePolicy policy, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        return LintPolicy(policy);
    }

    /// <summary>
    /// LintScope and LintConditions are iterators, so their checks run only when their sequences
    /// are enumerated.
    /// </summary>
    private static CompliancePolicyLintingResult LintPolicy(LintingCompliancePolicy policy)
    {
        try
        {
            var scoping = LintScope(policy);
            var conditions = LintConditions(policy);

            return new CompliancePolicyLintingResult(scoping, conditions);
        }
        catch (DllNotFoundException ex) when (ex.Message.Contains("regorus_ffi"))
        {
            throw new DomainException("The Compliance Policy engine failed to load. There may be missing dependencies on the machine hosting CalvaDor. https://links.example/policy-engine-dependencies", ex);
        }
    }

    /// <summary>
    /// Yields at most one violation: a parse failure, a package name mismatch, a user-defined
    /// function, or a missing `evaluate` rule, checked in that order. The first two element-level
    /// problems stop the walk at once.
    /// </summary>
    private static IEnumerable<CompliancePolicyLintingResult.Violation> LintScope(LintingCompliancePolicy policy)
    {
        var errorParsingResult = TryParseSyntaxTree(policy.Slug, policy.Scope, out var syntaxTree);
        if (errorParsingResult is not null)
        {
            yield return errorParsingResult;
            yield break;
        }

        var isEvaluateDefined = false;
        // Each element is one module of the syntax tree; `evaluate` may be defined in any of them,
        // so the flag stays true once found.
        foreach (var element in syntaxTree)
        {
            var packageNameError = ValidateRegoPackageName(element, policy.Slug);
            if (!string.IsNullOrWhiteSpace(packageNameError))
            {
                yield return new CompliancePolicyLintingResult.Violation(packageNameError);
                yield break;
            }

            var error = ContainsUserDefinedFunctions(element);
            if (!string.IsNullOrWhiteSpace(error))
            {
                yield return new CompliancePolicyLintingResult.Violation(error);
                yield break;
            }

            if (!isEvaluateDefined)
            {
                isEvaluateDefined = IsMandatoryRuleDefined(element, "evaluate");
            }
        }

        if (!isEvaluateDefined)
        {
            yield return new CompliancePolicyLintingResult.Violation("Unable to find scoping rule 'evaluate'");
        }
    }

    /// <summary>
    /// Mirrors LintScope for the conditions source, but requires a `result` rule instead of
    /// `evaluate`.
    /// </summary>
    private static IEnumerable<CompliancePolicyLintingResult.Violation> LintConditions(LintingCompliancePolicy policy)
    {
        var errorParsingResult = TryParseSyntaxTree(policy.Slug, policy.Conditions, out var syntaxTree);
        if (errorParsingResult is not null)
        {
            yield return errorParsingResult;
            yield break;
        }

        var isResultDefined = false;
        foreach (var element in syntaxTree)
        {
            var error = ValidateRegoPackageName(element, policy.Slug);
            if (!string.IsNullOrWhiteSpace(error))
            {
                yield return new CompliancePolicyLintingResult.Violation(error);
                yield break;
            }

            var userDefinedFunctionsError = ContainsUserDefinedFunctions(element);
            if (!string.IsNullOrWhiteSpace(userDefinedFunctionsError))
            {
                yield return new CompliancePolicyLintingResult.Violation(userDefinedFunctionsError);
                yield break;
            }

            if (!isResultDefined)
            {
                isResultDefined = IsMandatoryRuleDefined(element, "result");
            }
        }

        if (!isResultDefined)
        {
            yield return new CompliancePolicyLintingResult.Violation("Unable to find conditions rule 'result'");
        }
    }

    /// <summary>
    /// Returns the engine's error message when the source fails to load, or null on success.
    /// </summary>
    private static string? TryAddPolicyRuleForLinting(Engine engine, string slug, string rego)
    {
        try
        {
            engine.AddPolicy(slug, rego);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }

        return null;
    }
    
    /// <summary>
    /// Loads the source into a throwaway engine under the slug, then exposes its syntax tree. A
    /// load failure yields a violation carrying the engine's message as detail; a tree that can't
    /// be read yields a plain violation.
    /// </summary>
    private static CompliancePolicyLintingResult.Violation? TryParseSyntaxTree(string slug, string rego, out JsonElement.ArrayEnumerator syntaxTree)
    {
        syntaxTree = default;
        
        using var engine = new Engine();
        // Strict builtin errors make misuse of builtins fail while loading rather than pass
        // silently.
        engine.SetStrictBuiltinErrors(true);

        var regoParsingError = TryAddPolicyRuleForLinting(engine, slug, rego);
        if (!string.IsNullOrWhiteSpace(regoParsingError))
        {
            return new CompliancePolicyLintingResult.Violation("Unable to parse Rego source", regoParsingError);
        }

        if (!TryParseSyntaxTree(engine, out syntaxTree))
        {
            return new CompliancePolicyLintingResult.Violation("Unable to parse Rego syntax tree");
        }

        return null;
    }
    
    /// <summary>
    /// Reports false for an empty AST, a root that is not a JSON array, or JSON that fails to
    /// parse; parse exceptions are swallowed so the caller can report a single violation.
    /// </summary>
    private static bool TryParseSyntaxTree(Engine engine, out JsonElement.ArrayEnumerator syntaxTree)
    {
        syntaxTree = default;
        
        var ast = engine.GetAstAsJson();
        if (string.IsNullOrWhiteSpace(ast))
        {
            return false;
        }

        try
        {
            // The document is left undisposed because the returned enumerator reads from its
            // buffer.
            var syntaxTreeDocument = JsonDocument.Parse(ast!);
            if (syntaxTreeDocument.RootElement.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            syntaxTree = syntaxTreeDocument.RootElement.EnumerateArray();
            return true;
        }
        catch (Exception)
        {
            // ignored
        }

        return false;
    }

    /// <summary>
    /// Returns null when `ast.package.refr.Var.value` is a string equal to the slug, using ordinal,
    /// case-sensitive comparison: slug `policy1` against package `Policy1` fails. A missing path
    /// gives a separate message.
    /// </summary>
    private static string? ValidateRegoPackageName(JsonElement syntaxTree, string expectedName)
    {
        if (!TryGetSyntaxTreeElement(syntaxTree, ["ast", "package", "refr", "Var", "value"], out var actualPackageName))
        {
            return "Unable to verify package name";
        }
        
        return actualPackageName.ValueKind == JsonValueKind.String && expectedName.Equals(actualPackageName.GetString())
            ? null
            : "The Rego package name must match the policy slug";
    }

    /// <summary>
    /// A module with no `ast.rules` property counts as having no functions. Any rule whose head has
    /// a `Func` node triggers the error.
    /// </summary>
    private static string? ContainsUserDefinedFunctions(JsonElement syntaxTree)
    {
        if (!TryGetSyntaxTreeElement(syntaxTree, ["ast", "rules"], out var rules))
        {
            return null;
        }

        foreach (var rule in rules.EnumerateArray())
        {
            if (TryGetSyntaxTreeElement(rule, ["Spec", "head", "Func"], out _))
            {
                return "User-defined functions are not supported";
            }
        }

        return null;
    }

    /// <summary>
    /// A rule counts if it is a default rule with that name, or a rule whose head is a
    /// comprehension-style ref naming it, such as a default `result` or `result := {...}`.
    /// </summary>
    private static bool IsMandatoryRuleDefined(JsonElement syntaxTree, string ruleName)
    {
        if (!TryGetSyntaxTreeElement(syntaxTree, ["ast", "rules"], out var rules))
        {
            return false;
        }

        foreach (var rule in rules.EnumerateArray())
        {
            if (TryGetSyntaxTreeElement(rule, ["Default", "refr", "Var", "value"], out var defaultRuleName) && ruleName.Equals(defaultRuleName.GetString()))
            {
                return true;
            }
            
            if (TryGetSyntaxTreeElement(rule, ["Spec", "head", "Compr", "refr", "Var", "value"], out var ruleScope) && ruleName.Equals(ruleScope.GetString()))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Follows the property names in order from the source; any missing step returns false with a
    /// default element. For path `["ast","rules"]` on `{"ast":{"rules":[]}}` the empty array is
    /// returned, and an empty path returns the source itself.
    /// </summary>
    private static bool TryGetSyntaxTreeElement(JsonElement source, string[] path, out JsonElement element)
    {
        element = default;
        var current = source;
        foreach (var propertyName in path)
        {
            if (!current.TryGetProperty(propertyName, out var child))
            {
                return false;
            }
            current = child;
        }
        element = current;
        return true;
    }
}

/// <summary>
/// Chooses a writer by the first matching check: id types, then id-or-name types, then string tiny
/// types. A type matching none gets null.
/// </summary>
class SerializationConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
    {
        return typeof(IIdTinyType).IsAssignableFrom(typeToConvert)
               || typeof(IIdOrNameTinyType).IsAssignableFrom(typeToConvert)
               || typeof(TinyType<string>).IsAssignableFrom(typeToConvert);
    }

    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        if (typeof(IIdTinyType).IsAssignableFrom(typeToConvert))
        {
            return new TinyIdToString();
        }

        if (typeof(IIdOrNameTinyType).IsAssignableFrom(typeToConvert))
        {
            return new TinyIdOrNameToString();
        }

        if (typeof(TinyType<string>).IsAssignableFrom(typeToConvert!))
        {
            return new TinyStringToString();
        }

        return null;
    }
}

/// <summary>
/// Write-only: reading throws, and writing emits the wrapped value as a JSON string.
/// </summary>
class TinyIdToString : JsonConverter<IIdTinyType>
{
    public override IIdTinyType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        throw new InvalidOperationException("This converter cannot read JSON, it used only for writing");
    }

    public override void Write(Utf8JsonWriter writer, IIdTinyType value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.Value);
    }
}

/// <summary>
/// Write-only like TinyIdToString, for id-or-name tiny types.
/// </summary>
class TinyIdOrNameToString : JsonConverter<IIdOrNameTinyType>
{
    public override IIdOrNameTinyType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        throw new InvalidOperationException("This converter cannot read JSON, it used only for writing");
    }

    public override void Write(Utf8JsonWriter writer, IIdOrNameTinyType value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.Value);
    }
}

/// <summary>
/// Write-only, for tiny types wrapping a string.
/// </summary>
class TinyStringToString : JsonConverter<TinyType<string>>
{
    public override TinyType<string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        throw new InvalidOperationException("This converter cannot read JSON, it used only for writing");
    }

    public override void Write(Utf8JsonWriter writer, TinyType<string> value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.Value);
    }
}

/// <summary>
/// Reads a violation action by parsing the JSON string with invariant culture, so results don't
/// depend on the host locale; writes back its string form.
/// </summary>
class DeserializationConverter : JsonConverter<CompliancePolicyViolationAction>
{
    public override CompliancePolicyViolationAction Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return CompliancePolicyViolationAction.Parse(reader.GetString(), CultureInfo.InvariantCulture);
    }

    public override void Write(Utf8JsonWriter writer, CompliancePolicyViolationAction value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
