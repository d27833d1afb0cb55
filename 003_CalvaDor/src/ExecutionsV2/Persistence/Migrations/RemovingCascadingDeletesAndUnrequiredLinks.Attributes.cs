using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CalvaDor.ExecutionsV2.Persistence.Contexts;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20250930070515_RemovingCascadingDeletesAndUnrequiredLinks")]
    public partial class RemovingCascadingDeletesAndUnrequiredLinks : Migration
    {
    }
}
