/*
 * Maps each ScopeField value to an OCL attribute name and back, building both dictionaries once in
 * the constructor. Names come from the snake-case namer, except Process, which is fixed as
 * "process"; lookups from text ignore case.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Serialization.Ocl.OclConverters;
using Octopus.Ocl;
using Octopus.Ocl.Namers;
using Octopus.Variables;

namespace Octopus.Core.Serialization.Ocl
{
    public class ScopeSpecificationNamer
    {
        readonly Dictionary<ScopeField, string> nameLookup;
        readonly Dictionary<string, ScopeField> fieldLookup;
        readonly SnakeCaseOclNamer namer = new();

        public ScopeSpecificationNamer()
        {
            var scopeFields = System.Enum.GetValues<ScopeField>();
            nameLookup = scopeFields.ToDictionary(s => s, GetAttributeNameForScopeField);
            // fieldLookup is the inverse of nameLookup, so ToDictionary throws here if two fields
            // ever produce the same name.
            fieldLookup = nameLookup.ToDictionary(f => f.Value, f => f.Key);
        }

        public bool IsScopeName(string name)
        {
            return MatchingScopeNames(name).Any();
        }

        public ScopeField ToField(string name)
        {
            var candidates = MatchingScopeNames(name);
            
            // Both zero matches and several keys that differ only by case end in the OclException
            // below.
            if (candidates.Length == 1)
                return fieldLookup[candidates[0]];

            throw new OclException($"Could not map '{name}' to a ScopeField");
        }

        public string ToName(ScopeField field)
        {
            return nameLookup[field];
        }

        string[] MatchingScopeNames(string name) => 
            fieldLookup.Keys.Where(key => string.Equals(key, name, System.StringComparison.OrdinalIgnoreCase)).ToArray();

        string GetAttributeNameForScopeField(ScopeField scopeField)
        {
            if (scopeField == ScopeField.Process)
                return "process";
            return namer.FormatName(System.Enum.GetName(scopeField));
        }
    }
}
