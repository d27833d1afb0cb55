using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20250703055723_CascadeDeleteProcessExecution")]
    public partial class CascadeDeleteProcessExecution : Migration
    {
    }
}
