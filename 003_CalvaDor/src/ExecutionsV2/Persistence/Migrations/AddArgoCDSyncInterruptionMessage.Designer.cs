using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using CalvaDor.ExecutionsV2.Persistence;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20260225012907_AddArgoCDSyncInterruptionMessage")]
    public partial class AddArgoCDSyncInterruptionMessage : Migration
    {
    }
}
