/*
 * Fixed picker categories are static instances, and further ones can be built with the public
 * constructor; equality and hashing use only the id, compared ordinally, and ToString gives the
 * display name.
 */
namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// A group of steps in the step picker, shown by name in display-order. Two categories are the
/// same when their ids are.
/// </summary>
public sealed class ActionHandlerCategory : IEquatable<ActionHandlerCategory>
{
    /// <summary>
    /// Display orders leave gaps, so a new category can sit between two, e.g. 450 falls between
    /// Package and Azure; Other at 9000 sorts last in ascending order.
    /// </summary>
    public static readonly ActionHandlerCategory Featured = new("Featured", "Featured", 100);
    public static readonly ActionHandlerCategory BuiltInStep = new("BuiltInStep", "Built-in Steps", 200);
    public static readonly ActionHandlerCategory Script = new("Script", "Script", 300);
    public static readonly ActionHandlerCategory Package = new("Package", "Package", 400);
    public static readonly ActionHandlerCategory Azure = new("Azure", "Azure", 500);
    public static readonly ActionHandlerCategory Atlassian = new("Atlassian", "Atlassian", 1000);
    public static readonly ActionHandlerCategory Terraform = new("Terraform", "Terraform", 1100);
    public static readonly ActionHandlerCategory Other = new("Other", "Other", 9000);

    public ActionHandlerCategory(string id, string name, int displayOrder)
    {
        Id = id;
        Name = name;
        DisplayOrder = displayOrder;
    }

    public string Id { get; }

    public string Name { get; }

    public int DisplayOrder { get; }

    /// <summary>
    /// Case matters: "script" is not Script, while two instances with the same id but different
    /// names or orders are equal.
    /// </summary>
    public bool Equals(ActionHandlerCategory? other) => other is not null && string.Equals(Id, other.Id, StringComparison.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as ActionHandlerCategory);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Id);

    /// <summary>
    /// Static object.Equals returns true for two nulls or the same reference and false for one null
    /// before calling the typed Equals.
    /// </summary>
    public static bool operator ==(ActionHandlerCategory? left, ActionHandlerCategory? right) => Equals(left, right);

    public static bool operator !=(ActionHandlerCategory? left, ActionHandlerCategory? right) => !Equals(left, right);

    public override string ToString() => Name;
}
