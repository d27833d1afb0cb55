// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Variables
{
    /// <summary>How a prompted variable asks for its value when a deployment is created.</summary>
    public class VariablePromptOptions
    {
        public string? Label { get; set; }
        public string? Description { get; set; }
        public bool Required { get; set; }
        public PropertiesDictionary DisplaySettings { get; set; } = new();

        public VariablePromptOptions Clone() => new()
        {
            Label = Label,
            Description = Description,
            Required = Required,
            DisplaySettings = new PropertiesDictionary(DisplaySettings.ToDictionary(p => p.Key, p => p.Value.Clone()))
        };
    }
}
