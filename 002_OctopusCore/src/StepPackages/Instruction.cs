/*
 * Pairs a launcher name with free-form JSON data for a step's pre- or post-instruction; both
 * properties are required in JSON.
 */
namespace Octopus.Core.StepPackages;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class Instruction(string launcher, JObject data)
{
    [JsonRequired]
    public string Launcher { get; set; } = launcher;

    [JsonRequired]
    public JObject Data { get; set; } = data;
}
