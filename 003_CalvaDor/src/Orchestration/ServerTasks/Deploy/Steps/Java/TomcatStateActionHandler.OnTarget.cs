/*
 * Starts or stops an application in Tomcat by giving the base Java-library handler a fixed class
 * name and six environment variables read from the step's Tomcat settings. The base class does the
 * endpoint check, target creation, invocation and success check.
 */
using System.Collections.Generic;
using Octopus.Core.Variables;
using CalvaDor.Orchestration.Targets;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class TomcatStateActionHandler : JavaIntegrationLibraryActionHandler
    {
        public TomcatStateActionHandler(ITargetFactory targetFactory) : base(targetFactory)
        {
        }

        protected override string JavaClass => "com.octopus.calamari.tomcat.TomcatState";

        /// <summary>
        /// Unlike the certificate handlers, nothing is required here: each entry is the plain
        /// lookup result and may be null, and the map is rebuilt on every Execute.
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, string>> EnvironmentVariables(VariableDictionary variables)
        {
            return new Dictionary<string, string>
            {
                {"OctopusEnvironment_Tomcat_Deploy_Name", variables.Get(SpecialVariables.Action.Tomcat.DeployName)},
                {"OctopusEnvironment_Tomcat_Deploy_Version", variables.Get(SpecialVariables.Action.Tomcat.Version)},
                {"OctopusEnvironment_Tomcat_Deploy_Controller", variables.Get(SpecialVariables.Action.Tomcat.Controller)},
                {"OctopusEnvironment_Tomcat_Deploy_User", variables.Get(SpecialVariables.Action.Tomcat.User)},
                {"OctopusEnvironment_Tomcat_Deploy_Password", variables.Get(SpecialVariables.Action.Tomcat.Password)},
                {"OctopusEnvironment_Tomcat_Deploy_Enabled", variables.Get(SpecialVariables.Action.Tomcat.Enabled)},
            };
        }
    }
}
