/*
 * Display item for one progress stage. Its state is written to JSON as the enum member's name, not
 * its number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Octopus.Portal.ViewModels.Deployments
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
        /// Optional; not set by the constructor, only assigned afterwards.
        /// </summary>
        public string Details { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public DeploymentProgressState State { get; set; }

    }
}
