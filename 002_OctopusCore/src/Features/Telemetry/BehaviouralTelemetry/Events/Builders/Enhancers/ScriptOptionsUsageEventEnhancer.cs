/*
 * Records two things for script steps: whether the script is inline, and which syntax it uses,
 * read from the action's properties. Package steps are skipped.
 */
using System.IO;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Variables.Special;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.Enhancers
{
    public class ScriptOptionsUsageEventEnhancer : IEnhanceStepDeploymentEvent
    {
        public async Task Enhance(Deployment deployment, BehaviouralAnalyticsEvent analyticsEvent, DeploymentAction deploymentAction, CancellationToken cancellationToken)
        {
            // There is nothing real to await here; this only lets the method meet the async
            // interface signature.
            await Task.CompletedTask;
            
            //We aren't interested in capturing script options for packages
            if (!deploymentAction.IsScriptAction())
                return;
            
            // Inline only requires the ScriptBody key to be present; the value's content is not
            // checked.
            var isScriptBodyPresent = deploymentAction.Properties.ContainsKey(SpecialVariables.Action.Script.ScriptBody);
            
            string syntax;
            // Syntax is chosen in this order: the explicit Syntax property, then the extension of
            // ScriptFileName, then "Unknown". For example, "deploy.ps1" gives ".ps1", which is
            // passed to FromExtension.
            if (deploymentAction.Properties.TryGetValue(SpecialVariables.Action.Script.Syntax, out var syntaxProperty))
            {
                syntax = ScriptSyntaxMeta.FromName(syntaxProperty.Value).Name;
            }
            else if (deploymentAction.Properties.TryGetValue(SpecialVariables.Action.Script.ScriptFileName, out var scriptFileNameProperty))
            {
                syntax = ScriptSyntaxMeta.FromExtension(Path.GetExtension(scriptFileNameProperty.Value)).Name;
            }
            else
            {
                syntax = "Unknown";
            }
            
            analyticsEvent.SetEventProperty("Is Inline", isScriptBodyPresent.ToString());
            analyticsEvent.SetEventProperty("Syntax", syntax);
        }
    }
}
