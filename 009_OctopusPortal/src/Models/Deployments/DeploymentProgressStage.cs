/*
 * Holds one labelled row of the deployment progress summary.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Octopus.Portal.Models.Deployments
{
    public class DeploymentProgressStage
    {
        public DeploymentProgressStage(string name, DeploymentProgressState state)
        {
            Name = name;
            State = state;
        }

        public string Name { get; set; }

        /// <summary>
        /// StringEnumConverter writes the state to JSON as its name, not its numeric value.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DeploymentProgressState State { get; set; }
    }
}
