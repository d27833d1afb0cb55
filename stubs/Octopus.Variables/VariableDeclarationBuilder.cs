// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
#nullable disable annotations
using Newtonsoft.Json;

namespace Octopus.Variables
{
    /// <summary>
    /// A mutable copy of a VariableDeclaration; Build creates a new declaration each time.
    /// </summary>
    public class VariableDeclarationBuilder
    {
        [JsonConstructor]
        public VariableDeclarationBuilder(string id, string name, string value, VariableType type, ScopeSpecificationBuilder? scope = null, VariablePromptOptions? prompt = null, string? description = null)
        {
            Id = id;
            Scope = scope ?? new ScopeSpecificationBuilder();
            Name = name;
            Value = value;
            Type = type;
            Prompt = prompt;
            Description = description;
        }

        //we must clone the scope and translate to a builder to make sure that we don't
        //modify the original document when we save
        public VariableDeclarationBuilder(VariableDeclaration variable)
        {
            Id = variable.Id;
            Name = variable.Name;
            Value = variable.Value;
            // The scope and prompt are copied, so edits to the builder leave the source
            // declaration unchanged.
            Scope = variable.Scope.Builder();
            Prompt = variable.Prompt?.Clone();
            Type = variable.Type;
            Description = variable.Description;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Description { get; set; }

        public VariableType Type { get; set; }
        public VariablePromptOptions Prompt { get; set; }
        public ScopeSpecificationBuilder Scope { get; set; }

        public VariableDeclarationBuilder NewId()
        {
            Id = Guid.NewGuid().ToString();
            return this;
        }

        public VariableDeclarationBuilder SetName(string name)
        {
            Name = name;
            return this;
        }

        public VariableDeclarationBuilder SetValue(string value)
        {
            Value = value;
            return this;
        }

        /// <summary>
        /// Changes the builder's own copy of the scope, not the declaration it came from.
        /// </summary>
        public VariableDeclarationBuilder RemoveScope(ScopeField field)
        {
            Scope.Remove(field);
            return this;
        }

        public VariableDeclarationBuilder SetScope(ScopeSpecification specification)
        {
            Scope = new ScopeSpecificationBuilder(specification);
            return this;
        }

        public VariableDeclarationBuilder SetScopeValue(ScopeField field, ScopeValue scopeValue)
        {
            Scope[field] = scopeValue;
            return this;
        }

        public VariableDeclarationBuilder SetType(VariableType type)
        {
            Type = type;
            return this;
        }

        public VariableDeclaration Build()
        {
            // Build uses the constructor with an Id, so the Id is kept and no new one is
            // generated.
            return new VariableDeclaration(Id, Name, Value, Type, Scope.Build(), Prompt, Description);
        }
    }
}
