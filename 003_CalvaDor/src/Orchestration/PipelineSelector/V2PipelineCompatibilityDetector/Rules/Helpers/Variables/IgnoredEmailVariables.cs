/*
 * Lists the email step variable names from SpecialVariables.Action.Email: To, CC and Bcc, each as
 * addresses and as team ids, plus subject, body, HTML flag and priority.
 */
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public class IgnoredEmailVariables
{
    public static string[] EmailVariablesToIgnore =
    {
        SpecialVariables.Action.Email.To,
        SpecialVariables.Action.Email.ToTeamIds,
        SpecialVariables.Action.Email.CC,
        SpecialVariables.Action.Email.CCTeamIds,
        SpecialVariables.Action.Email.Bcc,
        SpecialVariables.Action.Email.BccTeamIds,
        SpecialVariables.Action.Email.Subject,
        SpecialVariables.Action.Email.Body,
        SpecialVariables.Action.Email.IsHtml,
        SpecialVariables.Action.Email.Priority
    };
}
