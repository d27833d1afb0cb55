// Stand-in for the Raygun crash-reporting client (outside code that no registry here serves): written from this program's calls.
// The crash-reporting service is not reached from here: this is a plain stand-in that lets the code
// run. A report is built and shown to the SendingMessage handlers, then dropped.
namespace Mindscape.Raygun4Net;

public class RaygunClient
{
    readonly string apiKey;
    readonly List<Type> wrapperExceptions = new();

    public RaygunClient(string apiKey)
    {
        this.apiKey = apiKey;
    }

    public event EventHandler<RaygunSendingMessageEventArgs>? SendingMessage;

    /// <summary>Exceptions of these types are reported as their inner exception.</summary>
    public void AddWrapperExceptions(params Type[] wrapperExceptionTypes)
    {
        wrapperExceptions.AddRange(wrapperExceptionTypes);
    }

    public Task SendInBackground(Exception exception)
    {
        var reported = exception;
        while (reported.InnerException != null && wrapperExceptions.Any(t => t.IsInstanceOfType(reported)))
            reported = reported.InnerException;

        var message = new RaygunMessage
        {
            Details = new RaygunMessageDetails
            {
                MachineName = Environment.MachineName,
                Error = reported
            }
        };
        var args = new RaygunSendingMessageEventArgs(message);
        SendingMessage?.Invoke(this, args);
        return Task.CompletedTask;
    }
}

public class RaygunSendingMessageEventArgs : EventArgs
{
    public RaygunSendingMessageEventArgs(RaygunMessage message)
    {
        Message = message;
    }

    public RaygunMessage Message { get; }
}

public class RaygunMessage
{
    public RaygunMessageDetails Details { get; set; } = new();
}

public class RaygunMessageDetails
{
    public string? MachineName { get; set; }
    public Exception? Error { get; set; }
}
