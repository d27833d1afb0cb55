// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Util;

/// <summary>Validation messages that several screens, commands and checks give alike.</summary>
public static class CommonValidationMessages
{
    public static class MachinePolicy
    {
        public const string DefaultPolicyMissingText = "The default machine policy could not be found. Please make sure a machine policy is marked as the default.";
    }
}
