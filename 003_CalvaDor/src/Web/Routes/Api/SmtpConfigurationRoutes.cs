/*
 * Gives the single system-level SMTP configuration route, ~/api/smtpconfiguration.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class SmtpConfigurationRoutes : SystemRoutes
    {
        public string Template => Route("smtpconfiguration");
    }
}
