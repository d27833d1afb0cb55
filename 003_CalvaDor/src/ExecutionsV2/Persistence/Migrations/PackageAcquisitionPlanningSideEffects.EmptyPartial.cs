using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    public partial class PackageAcquisitionPlanningSideEffects : Migration
    {
    }
}
