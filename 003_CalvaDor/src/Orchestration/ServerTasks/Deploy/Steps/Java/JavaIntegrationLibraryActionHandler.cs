/*
 * Base class for steps that run a Java class on a target. A subclass names the class and maps the
 * step's variables to environment variables. Execute skips endpoints with no communication style,
 * builds the target and reads the variables from the target manifest. It then invokes the class
 * with the resulting map and checks the result for success. TomcatStateActionHandler is one such
 * subclass.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Targets;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Shared.Diagnostics;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public abstract class JavaIntegrationLibraryActionHandler : ITargetActionHandler
    {
        private readonly ITargetFactory targetFactory;
        /// <summary>
        /// The fully qualified Java class handed to InvokeJavaIntegrationLibrary; each subclass
        /// fixes its own.
        /// </summary>
        protected abstract string JavaClass { get; }
        /// <summary>
        /// Builds the name/value pairs passed as environment variables, from the variables of the
        /// current target's manifest; it is called once per Execute.
        /// </summary>
        protected abstract IEnumerable<KeyValuePair<string, string>> EnvironmentVariables(VariableDictionary variables);
        readonly ILog log = Log.Octopus();

        protected JavaIntegrationLibraryActionHandler(ITargetFactory targetFactory)
        {
            this.targetFactory = targetFactory;
        }

        public void Execute(ActionCommand command, DeploymentTarget deploymentTarget)
        {
            if (deploymentTarget.Endpoint.CommunicationStyle == CommunicationStyle.None)
            {
                log.Info($"The machine {deploymentTarget.Name} will not be deployed to because it is a {deploymentTarget.Endpoint.GetType().Name}.");
                return;
            }

            var target = targetFactory.CreateTarget(deploymentTarget);
            var targetManifest = command.GetTargetManifest(deploymentTarget);
            var variables = targetManifest.GetVariables();

            target.InvokeJavaIntegrationLibrary(
                JavaClass,
                EnvironmentVariables(variables),
                targetManifest).EnsureSuccessful();
        }
    }
}
