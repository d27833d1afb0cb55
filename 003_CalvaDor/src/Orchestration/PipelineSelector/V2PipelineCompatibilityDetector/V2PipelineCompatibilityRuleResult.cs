using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector;

/// <summary>
/// What a single rule returns: incompatibility reasons, which decide the outcome, plus optional
/// extra information that is only logged.
/// </summary>
public class V2PipelineCompatibilityRuleResult
{
    public V2PipelineCompatibilityRuleResult(RuleInformation[] extraInformation,
        params IncompatibilityReason[] reasonsForIncompatibility)
    {
        ReasonsForIncompatibility = reasonsForIncompatibility;
        ExtraInformation = extraInformation;
    }

    /// <summary>
    /// Derived from the reasons, so a result with only extra information still counts as
    /// compatible.
    /// </summary>
    public bool IncompatibilityWithV2PipelineFound => ReasonsForIncompatibility.Any();

    public IncompatibilityReason[] ReasonsForIncompatibility { get; }
    
    public RuleInformation[] ExtraInformation { get; }

    /// <summary>
    /// Utility method to create a NoIncompatibilitiesFound or a IncompatibilitiesFound result based on the length of the incompatibility reasons passed in
    /// </summary>
    public static V2PipelineCompatibilityRuleResult From(params IncompatibilityReason[] reasonsForIncompatibility) =>
        reasonsForIncompatibility.Any()
            ? IncompatibilitiesFound(reasonsForIncompatibility)
            : NoIncompatibilitiesFound();

    /// <summary>
    /// Utility method to create a NoIncompatibilitiesFound or a IncompatibilitiesFound result based on the length of the incompatibility reasons passed in
    /// </summary>
    public static V2PipelineCompatibilityRuleResult From(IEnumerable<IncompatibilityReason> reasonsForIncompatibility) =>
        From(reasonsForIncompatibility.ToArray());
    
    /// <summary>
    /// Utility method to create a NoIncompatibilitiesFound or a IncompatibilitiesFound result based on the length of the incompatibility reasons passed in
    /// </summary>
    public static V2PipelineCompatibilityRuleResult From(IEnumerable<RuleInformation> extraInformation, IEnumerable<IncompatibilityReason> reasonsForIncompatibility) =>
        new V2PipelineCompatibilityRuleResult(extraInformation.ToArray(), reasonsForIncompatibility.ToArray());

    /// <summary>
    /// The execution follows a shape compatible with the V2 pipeline. 
    /// </summary>
    public static V2PipelineCompatibilityRuleResult NoIncompatibilitiesFound() => new V2PipelineCompatibilityRuleResult([]);


    /// <summary>
    /// The execution follows a shape compatible with the V2 pipeline.
    /// </summary>
    public static V2PipelineCompatibilityRuleResult NoIncompatibilitiesFound(params RuleInformation[] extraInformation) => new V2PipelineCompatibilityRuleResult(extraInformation.ToArray());

    /// <summary>
    /// The execution follows a shape compatible with the V2 pipeline.
    /// </summary>
    public static V2PipelineCompatibilityRuleResult NoIncompatibilitiesFound(IEnumerable<RuleInformation> extraInformation) => new V2PipelineCompatibilityRuleResult(extraInformation.ToArray());

    /// <summary>
    /// The execution does not follow a shape compatible with the V2 pipeline.
    /// </summary>
    public static V2PipelineCompatibilityRuleResult IncompatibilitiesFound(params IncompatibilityReason[] reasonsForIncompatibility) => new V2PipelineCompatibilityRuleResult([], reasonsForIncompatibility);

    /// <summary>
    /// The execution does not follow a shape compatible with the V2 pipeline.
    /// </summary>
    public static V2PipelineCompatibilityRuleResult IncompatibilitiesFound(
        RuleInformation[] extraInformation,
        params IncompatibilityReason[] reasonsForIncompatibility) =>
        new V2PipelineCompatibilityRuleResult(extraInformation, reasonsForIncompatibility);

    /// <summary>
    /// Combines sub-results by concatenating both lists in argument order; incompatible if any
    /// input was, and with no inputs it is compatible and empty.
    /// </summary>
    public static V2PipelineCompatibilityRuleResult Merge(params V2PipelineCompatibilityRuleResult[] results) =>
        new V2PipelineCompatibilityRuleResult(
            results.SelectMany(r => r.ExtraInformation).ToArray(),
            results.SelectMany(r => r.ReasonsForIncompatibility).ToArray());
}
