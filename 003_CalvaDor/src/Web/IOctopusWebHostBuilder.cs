/*
 * Contract that configures an ASP.NET Core web host builder with the given URI prefixes.
 */
using Microsoft.AspNetCore.Hosting;

namespace CalvaDor.Web;

public interface IOctopusWebHostBuilder
{
    void BuildHost(IWebHostBuilder builder, Uri[] prefixes);
}
