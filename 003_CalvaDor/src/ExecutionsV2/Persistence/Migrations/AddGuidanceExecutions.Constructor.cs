/*
 * Gives this Entity Framework Core migration an empty parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

public partial class AddGuidanceExecutions : Migration
{
    /// <summary>
    /// Entity Framework Core instantiates migrations through a parameterless constructor.
    /// </summary>
    public AddGuidanceExecutions()
    {
    }
}
