using Newtonsoft.Json;
using Octopus.CoreUtilities;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders
{
    public class Argument
    {
        public Argument(string name)
        {
            Name = name;
            Value = Maybe<string>.None;
        }
        
        public Argument(string name, string value)
        {
            Name = name;
            // A null value becomes Some(""), whereas the name-only constructor leaves Value as
            // None.
            Value = (value ?? string.Empty).AsSome();
        }
        
        public string Name { get; }
        public Maybe<string> Value { get; }
    }
}
