/*
 * Reply carrying the project variables read from the database. Variables stays null behind the
 * null-forgiving initializer until the public constructor or the setter assigns it.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Variables.MessageContracts
{
    [MessageContract]
    public class GetProjectVariableSetInDatabaseResponse
    {
        protected GetProjectVariableSetInDatabaseResponse() {
        }
        
        public GetProjectVariableSetInDatabaseResponse(ProjectVariablesResource variables)
        {
            Variables = variables;
        }

        [Required]
        public ProjectVariablesResource Variables { get; set; } = null!;
    }
}
