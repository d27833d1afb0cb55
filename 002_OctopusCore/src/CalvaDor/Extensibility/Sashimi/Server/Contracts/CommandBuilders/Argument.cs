using Newtonsoft.Json;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders
{
    public class Argument
    {
        public Argument(string name)
        {
            Name = name;
            Value = null;
        }
        
        [JsonConstructor]
        public Argument(string name, string? value)
        {
            Name = name;
            // A null value becomes "", whereas the name-only constructor leaves Value null.
            Value = value ?? string.Empty;
        }
        
        public string Name { get; }
        public string? Value { get; }
    }
}
