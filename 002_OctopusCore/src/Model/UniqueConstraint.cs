/*
 * Defines attributes that declare uniqueness rules: one for classes, naming a constraint, its
 * error message and its properties, and one for properties, carrying a message.
 */
namespace Octopus.Core.Model;

/// <summary>
/// Can be repeated on a class; WorkerPool uses it once for name within a space and once for slug
/// within a space.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
sealed class UniqueConstraintAttribute : Attribute
{
    public UniqueConstraintAttribute(string constraintName, string errorMessage, params string[] propertyNames)
    {
        ConstraintName = constraintName;
        ErrorMessage = errorMessage;
        PropertyNames = propertyNames;
    }

    public string ConstraintName { get; }

    public string ErrorMessage { get; }

    public string[] PropertyNames { get; }
}

[AttributeUsage(AttributeTargets.Property)]
public class UniqueConstraintMessageAttribute : Attribute
{
    public UniqueConstraintMessageAttribute(string message)
    {
        Message = message;
    }

    public string Message { get; }
}
