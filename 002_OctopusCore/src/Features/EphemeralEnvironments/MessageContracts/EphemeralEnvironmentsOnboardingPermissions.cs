/*
 * Read-only set of six permission flags covering environments, channels and runbooks, fixed at
 * construction with no setters.
 */
namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

public class EphemeralEnvironmentsOnboardingPermissions
{
    /// <summary>
    /// All six arguments are positional bools, so passing two of them in swapped order still
    /// compiles and silently grants the wrong flag; named arguments at call sites avoid this.
    /// </summary>
    public EphemeralEnvironmentsOnboardingPermissions(
        bool createEnvironments,
        bool viewEnvironments,
        bool createChannels,
        bool configureRunbooks,
        bool viewRunbooks,
        bool createRunbooks)
    {
        CreateEnvironments = createEnvironments;
        ViewEnvironments = viewEnvironments;
        CreateChannels = createChannels;
        ConfigureRunbooks = configureRunbooks;
        ViewRunbooks = viewRunbooks;
        CreateRunbooks = createRunbooks;
    }
    
    public bool CreateEnvironments { get; }
    public bool ViewEnvironments { get; }
    public bool CreateChannels { get; }
    public bool ConfigureRunbooks { get; }
    public bool ViewRunbooks { get; }
    public bool CreateRunbooks { get; }
}
