using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    public partial class AddGuidanceForServerBasedStepDispatcher : Migration
    {
    }
}
