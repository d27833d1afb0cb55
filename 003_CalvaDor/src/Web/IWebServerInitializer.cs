/*
 * Contract for the web server lifecycle. Host is nullable and Start is asynchronous, while
 * Started, Stopping and Stop are synchronous calls.
 */
using Microsoft.Extensions.Hosting;

namespace CalvaDor.Web;

public interface IWebServerInitializer
{
    IHost? Host { get; }
    Task Start(CancellationToken cancellationToken);
    void Started();
    void Stopping(string message);
    void Stop();
}
