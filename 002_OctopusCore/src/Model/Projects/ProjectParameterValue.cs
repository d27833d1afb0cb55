/*
 * Holds a project-type parameter value for a process template usage: a name kept by the base
 * record plus a nullable string Value. Equality, hashing, cloning and ToString each handle the
 * base members first and then Value.
 */
using System.Text;
using Octopus.Data.Model.Cloning;
using Octopus.Variables;

namespace Octopus.Core.Model.Projects;

public record ProjectParameterValue : ProcessTemplateUsageParameterValue, IDeepCloneable<ProjectParameterValue>
{
    public ProjectParameterValue(string name, string value)
        : base(name)
    {
        Value = value;
    }

    public string? Value { get; set; }

    /// <summary>
    /// `with { }` runs the protected copy constructor below, which copies the base members and then
    /// Value.
    /// </summary>
    public override ProjectParameterValue DeepClone() => this with { };

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("ProjectParameterValue");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Value = ");
        // The cast selects Append(object), which appends nothing for null, giving "Value = ".
        builder.Append((object?)Value);
        return true;
    }

    public override int GetHashCode()
    {
        // A null Value hashes to 0, so the result then equals the base hash multiplied by the
        // constant.
        return base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Value);
    }

    public virtual bool Equals(ProjectParameterValue? other)
    {
        // Value is compared ordinally and case-sensitively, so "Proj" and "proj" are unequal.
        return (object)this == other || (base.Equals(other) && EqualityComparer<string>.Default.Equals(Value, other.Value));
    }

    protected ProjectParameterValue(ProjectParameterValue original) : base(original)
    {
        Value = original.Value;
    }
}
