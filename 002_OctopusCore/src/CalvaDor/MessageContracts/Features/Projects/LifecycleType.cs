using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The kind of a lifecycle as the API names it, compared without regard to case: a progression
/// lifecycle or one for ephemeral environments.
/// </summary>
public class LifecycleType : CaseInsensitiveStringTinyType
{
    public static readonly LifecycleType Progression = new("Progression");
    public static readonly LifecycleType EphemeralEnvironment = new("EphemeralEnvironment");

    public LifecycleType(string value) : base(value)
    {
    }
}
