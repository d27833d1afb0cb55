using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Validation;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[MessageContract]
public class ModifyMultipleTenantsVariablesBffCommand :
    // we need both Generics and the non generic version of an ICommand<> in order to be used in the BFF scheme-service and the actual inner server
    // scheme-service uses the generic version to determine the generic types for our factories.
    // server uses the non-generic version because it is more abstract and that means our queries won't cause json serialization errors in Polymorphic PingPong
    ICommand<ModifyMultipleTenantsVariablesBffCommand, ModifyMultipleTenantsVariablesBffResponse>
    , ICommand
{
    /// <summary>
    /// SpaceId applies to every tenant listed in TenantVariablesToModify.
    /// </summary>
    [Required] public SpaceId SpaceId { get; set; }

    [Required] public TenantVariablesToModify[] TenantVariablesToModify { get; set; }

    public ModifyMultipleTenantsVariablesBffCommand(
        SpaceId spaceId, 
        TenantVariablesToModify[] tenantVariablesToModify)
    {
        TenantVariablesToModify = tenantVariablesToModify;
        SpaceId = spaceId;
    }
}

public class TenantVariablesToModify
{
    /// <summary>
    /// TenantName is optional and is not used to find the tenant; Id does that.
    /// </summary>
    [Optional]
    public string? TenantName { get; set; }
    
    [Required]
    public TenantId Id { get; set; }
        
    /// <summary>
    /// ConcurrencyToken is optional per tenant, so each tenant in one command may or may not carry
    /// one.
    /// </summary>
    [Optional]
    public string? ConcurrencyToken { get; set; }
        
    /// <summary>
    /// Both dictionaries start empty, so a tenant entry that gives neither holds no variable
    /// changes.
    /// </summary>
    [Optional] public IDictionary<ProjectId, ModifyVariablesByTenantIdCommandProject> ProjectVariables { get; set; }
        = new Dictionary<ProjectId, ModifyVariablesByTenantIdCommandProject>();
        
    [Optional] public IDictionary<LibraryVariableSetId, ModifyVariablesByTenantIdCommandLibrary> LibraryVariables { get; set; }
        = new Dictionary<LibraryVariableSetId, ModifyVariablesByTenantIdCommandLibrary>();

    public TenantVariablesToModify(TenantId tenantId)
    {
        Id = tenantId;
    }
}
