/*
 * Immutable value naming one scope value, with equality and hashing over Field, Id and Name.
 */
using System;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Variables;

namespace Octopus.Core.Model.Variables;

[GenerateIEquatable]
public partial class ScopeValueDefinition : IDeepCloneable<ScopeValueDefinition>, IEquatable<ScopeValueDefinition>
{
    public ScopeValueDefinition(ScopeField field, string id, string name)
    {
        Field = field;
        Id = id;
        Name = name;
    }

    public ScopeField Field { get; private set; }
    public string Id { get; private set; }
    public string Name { get; private set; }
    

    /// <summary>
    /// Strings are immutable, so copying the references gives a full deep copy.
    /// </summary>
    public ScopeValueDefinition DeepClone() => new ScopeValueDefinition(Field, Id, Name);

    /// <summary>
    /// Compares all three members, with ordinal equality for the strings; a null argument is
    /// unequal rather than an error.
    /// </summary>
    public virtual bool Equals(ScopeValueDefinition other)
    {
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;
        if ((Field != other.Field)) return false;
        if ((Id != other.Id)) return false;
        if ((Name != other.Name)) return false;
        return true;
    }

    public override bool Equals(object obj) => Equals(obj as ScopeValueDefinition);

    /// <summary>
    /// Null strings are skipped rather than added; equal objects have the same null members, so the
    /// hash still agrees with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hashCode = new System.HashCode();
        hashCode.Add(Field);
        if (Id is not null)
        {
            hashCode.Add(Id);
        }
        if (Name is not null)
        {
            hashCode.Add(Name);
        }
        return hashCode.ToHashCode();
    }
}
