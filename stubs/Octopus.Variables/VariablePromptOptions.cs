// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Variables
{
    /// <summary>How a prompted variable asks for its value when a deployment is created.</summary>
    public class VariablePromptOptions
    {
        public string? Label { get; set; }
        public string? Description { get; set; }
        public bool Required { get; set; }
        /// <summary>How the prompt is drawn (control type and its options), by setting name.</summary>
        public IDictionary<string, string> DisplaySettings { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public VariablePromptOptions Clone() => new()
        {
            Label = Label,
            Description = Description,
            Required = Required,
            DisplaySettings = new Dictionary<string, string>(DisplaySettings ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
        };
    }
}
