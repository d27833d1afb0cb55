/*
 * Logs one request through the request logger into a temporary directory. Checks that the data
 * line matches the declared field header and carries the client address.
 */
using System.Net;
using CalvaDor.Web.Infrastructure.Diagnostics;
using Microsoft.AspNetCore.Http;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Tests.Server;

public class RequestLoggerTests
{
    [Fact]
    public void A_request_without_forwarded_for_logs_every_declared_field_with_the_client_address()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var logger = new RequestLogger(directory, Substitute.For<IOctopusFileSystem>(), DefaultClock.Instance);
        var context = new DefaultHttpContext();
        context.Request.Method = "GET";
        context.Request.Path = "/api";
        context.Request.Host = new HostString("portal.example");
        context.Connection.RemoteIpAddress = IPAddress.Parse("10.0.0.5");

        logger.RequestStarted(context);
        logger.RequestFinished(context);

        // ReadWrite sharing lets the test open the log file even if the logger still holds it open
        // for writing.
        using var reader = new StreamReader(new FileStream(Directory.GetFiles(directory).Single(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var lines = reader.ReadToEnd().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // The header line after #Fields: names the columns separated by spaces. Data lines are
        // tab-separated and must have the same number of columns.
        var declared = lines.Single(l => l.StartsWith("#Fields: ")).Substring("#Fields: ".Length).Split(' ');
        var fields = lines.Last().Split('\t');
        Assert.Equal(declared.Length, fields.Length);
        Assert.Equal("10.0.0.5", fields[Array.IndexOf(declared, "c-ip")]);
    }
}
