/*
 * Reply contract that bundles the project details, the candidate parent environments, the runbooks
 * and the caller's permissions. The public constructor sets all four values together. Each
 * property is marked Required, and each has a private setter, so from outside the class the values
 * can only come from the constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;


[MessageContract]
public class GetEphemeralEnvironmentsOnboardingDataBffResponse
{
    /// <summary>
    /// Creates an instance with all four properties unset, so they stay null until something with
    /// access to the private setters assigns them.
    /// </summary>
    protected GetEphemeralEnvironmentsOnboardingDataBffResponse() { }

    public GetEphemeralEnvironmentsOnboardingDataBffResponse(
        EphemeralEnvironmentsOnboardingProjectDetails project,
        IReadOnlyList<EphemeralEnvironmentsOnboardingEnvironment> parentEnvironments,
        IReadOnlyList<EphemeralEnvironmentsOnboardingRunbook> runbooks,
        EphemeralEnvironmentsOnboardingPermissions permissions)
    {
        Project = project;
        ParentEnvironments = parentEnvironments;
        Runbooks = runbooks;
        Permissions = permissions;
    }
    
    [Required]
    public EphemeralEnvironmentsOnboardingProjectDetails Project { get; private set; }
    
    [Required]
    public IReadOnlyList<EphemeralEnvironmentsOnboardingEnvironment> ParentEnvironments { get; private set; }
    
    [Required]
    public IReadOnlyList<EphemeralEnvironmentsOnboardingRunbook> Runbooks { get; private set; }
    
    [Required]
    public EphemeralEnvironmentsOnboardingPermissions Permissions { get; private set; }
}
