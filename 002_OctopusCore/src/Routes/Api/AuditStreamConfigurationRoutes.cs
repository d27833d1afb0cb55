/*
 * Gives the audit stream path; the default builder has no space id, so it resolves to
 * ~/api/audit-stream.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct AuditStreamConfigurationRoutes
    {
        private readonly RouteBuilder builder;

        public AuditStreamConfigurationRoutes()
        {
        }

        public string Template => builder.RouteForApi("audit-stream");
    }
}
