/*
 * Adds an empty public parameterless constructor to this partial migration class, so only the base
 * Migration constructor runs.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

public partial class RefactorActionExecution : Migration
{
    public RefactorActionExecution()
    {
    }
}
