/*
 * Describes a model for a report by its declared type name, runtime type name, optional name and
 * id.
 */
using System;
using Octopus.Data.Model;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.MasterKey.Reports
{
    public class MasterKeyModelDescription
    {
        public MasterKeyModelDescription(Type modelType, object model)
        {
            this.ModelType = modelType.Name;
            this.RuntimeType = model.GetType().Name;

            Name = (model as INamed)?.Name;
            // The id comes from IId first, then from an IId over a case-insensitive tiny type; a
            // model implementing neither leaves Id null.
            Id = (model as IId)?.Id ?? (model as IId<CaseInsensitiveStringTinyType>)?.Id.Value ?? null!;
        }

        public string ModelType { get; }

        public string RuntimeType { get; }

        public string? Name { get; }

        public string Id { get; }

        public override string ToString()
        {
            // A blank or whitespace name falls back to the id alone, so "Prod [Env-1]" becomes
            // just "Env-1".
            if (!string.IsNullOrWhiteSpace(Name))
                return $"{Name} [{Id}]";
            return Id;
        }
    }
}
