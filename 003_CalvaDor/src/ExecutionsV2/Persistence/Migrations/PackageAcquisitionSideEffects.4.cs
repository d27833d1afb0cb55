using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20251208045745_PackageAcquisitionSideEffects")]
    public partial class PackageAcquisitionSideEffects : Migration
    {
    }
}
